// Stand-in of the portal web API (a sign-in service): answers under /api/v1 what the program's
// PortalHelper sends, from the data folder and what clients did since start. Licence calls always
// refuse.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;

namespace Servers
{
    public static class Portal
    {
        public const string ApiPath = "/api/v1";
        public const string EmailNotConfirmed = "Your Email confirmation is required for this account.";

        public static void Map(WebApplication app, Data data)
        {
            var api = app.MapGroup(ApiPath);

            api.MapGet("info", () => Ok(data.Info));
            api.MapGet("features", () => Ok(data.Features));
            api.MapGet("settings/profilefields", () => Ok(data.ProfileFields));
            api.MapGet("release/latest", () => Ok(data.Releases));
            // The installer that a release's download link gives (a few bytes named after the product).
            api.MapGet("release/{name}/installer", (string name) => Results.Bytes(Encoding.UTF8.GetBytes("installer of " + name), "application/octet-stream"));

            api.MapPost("auth/token", async c => await Write(c, Token(await Body(c), data)));
            api.MapPost("auth/token/upgrade", async c => await Write(c, WithSession(c, data, session => Ok(TokenResponse(session, null)))));
            api.MapPost("auth/register", async c => await Write(c, Register(await Body(c), data)));
            api.MapPost("auth/confirmemail", async c => await Write(c, ConfirmEmail(await Body(c), data)));
            api.MapPost("auth/resendconfirmation/{email}", (string email) => ResendConfirmation(email, data));
            api.MapPost("auth/forgotpassword", async c => await Write(c, ForgotPassword(await Body(c), data)));
            api.MapPost("auth/qr", async c => await Write(c, PostQr(await Body(c), data)));
            api.MapPost("auth/qr/check", async c => await Write(c, CheckQr(await Body(c), data)));
            api.MapPost("auth/qr/revoke", async c => await Write(c, await RevokeQr(c, await Body(c), data)));

            api.MapGet("users", (HttpContext c) => WithUser(c, data, user => Ok(new JsonObject
            {
                ["items"] = new JsonArray(data.Users.Where(u => !u.IsGuest).Select(UserJson).ToArray<JsonNode>())
            })));
            api.MapGet("users/current", (HttpContext c) => WithUser(c, data, user => Ok(UserJson(user))));
            api.MapPost("users/requestdelete", (HttpContext c) => WithUser(c, data, user =>
            {
                user.DeletionRequested = true;
                data.SendMail(user.Email ?? user.Username, $"Your request to delete account '{user.Username}' was received.");
                return Results.Ok();
            }));
            api.MapGet("users/{id}", (HttpContext c, string id) => WithUser(c, data, user =>
            {
                var found = data.FindUser(id);
                return found == null ? Results.NotFound() : Ok(UserJson(found));
            }));
            api.MapGet("users/{id}/profile", (HttpContext c, string id) => WithUser(c, data, user =>
            {
                var found = data.FindUser(id);
                return found == null ? Results.NotFound() : Ok(ProfileJson(found));
            }));
            api.MapPost("users/{id}/profile", async c => await Write(c, await SetProfile(c, data)));

            api.MapGet("projects", (HttpContext c) => WithUser(c, data, user => Ok(new JsonObject
            {
                ["items"] = new JsonArray(data.ProjectsOf(user).Select(ProjectJson).ToArray<JsonNode>())
            })));
            api.MapGet("projects/publishes/{jobType}/latest", (HttpContext c, string jobType) => WithUser(c, data, user =>
                Ok(ProjectsAndPublishes(data, user, jobType))));
            api.MapGet("projects/{id}", (HttpContext c, string id) => WithProject(c, data, id, (user, project) => Ok(ProjectJson(project))));
            api.MapGet("projects/{id}/users", (HttpContext c, string id) => WithProject(c, data, id, (user, project) =>
                Ok(new JsonArray(data.Users.Where(u => !u.IsGuest && data.CanSee(project, u)).Select(u => (JsonNode)u.Id).ToArray()))));
            api.MapGet("projects/{id}/contents", (HttpContext c, string id) => WithProject(c, data, id, (user, project) =>
                Contents(c, data, project)));
            api.MapGet("projects/{id}/contents/{**path}", (HttpContext c, string id, string path) => WithProject(c, data, id, (user, project) =>
                Files(data, project, c.Request.Query["ref"]) is { } files && files.TryGetValue(path ?? "", out var bytes)
                    ? Results.Bytes(bytes, "application/octet-stream") : Results.NotFound()));
            api.MapGet("projects/{id}/files/{**path}", (HttpContext c, string id, string path) => WithProject(c, data, id, (user, project) =>
                ServeFile(data, id, path)));
            api.MapPost("projects/{id}/files", async c => await Write(c, await AddFile(c, data)));
            api.MapPost("projects/{id}/commits", async c => await Write(c, await Commit(c, data)));

            api.MapPost("publishes", async c => await Write(c, await PostPublish(c, data)));
            api.MapGet("publishes/{id}", (HttpContext c, string id) => WithUser(c, data, user =>
                data.Publishes.TryGetValue(id, out var publish) ? Ok(publish) : Results.NotFound()));
            api.MapGet("publishes/{id}/log", (HttpContext c, string id) => WithUser(c, data, user =>
                data.Publishes.TryGetValue(id, out var publish)
                    ? Results.Text($"Publish {id} of project {Data.Str(publish, "projectId")} ({Data.Str(publish, "jobType")}): status {Data.Str(publish, "status")}.")
                    : Results.NotFound()));
            api.MapGet("publishes/{id}/files/{**path}", (HttpContext c, string id, string path) => WithUser(c, data, user =>
                ServeFile(data, PublishedProjectId(data, id), path)));
            api.MapGet("publishes/{id}/{platform}/{language}/manifest", (HttpContext c, string id, string platform, string language) =>
                WithUser(c, data, user => ServePublishFile(data, id, platform, language, "manifest.xml")));
            api.MapGet("publishes/{id}/{platform}/{language}/productionhashes.xml", (HttpContext c, string id, string platform, string language) =>
                WithUser(c, data, user => ServePublishFile(data, id, platform, language, "productionhashes.xml")));

            api.MapPost("rooms", async c => await Write(c, await CreateRoom(c, data)));
            api.MapGet("rooms", (HttpContext c) => WithUser(c, data, user => Ok(new JsonObject
            {
                ["items"] = new JsonArray(data.Rooms.Values.Where(r => r.Users.Contains(user.Id) || r.CreatorId == user.Id)
                    .OrderBy(r => r.CreationDate).Select(r => RoomJson(c, r)).ToArray<JsonNode>())
            })));
            api.MapGet("rooms/{id}", (HttpContext c, string id) => WithRoom(c, data, id, (user, room) => Ok(RoomJson(c, room))));
            api.MapDelete("rooms/{id}", (HttpContext c, string id) => WithRoom(c, data, id, (user, room) =>
            {
                if (room.CreatorId != user.Id)
                {
                    return Results.StatusCode(403);
                }
                data.Rooms.TryRemove(id, out _);
                return Ok(RoomJson(c, room));
            }));
            api.MapPost("rooms/{id}/users", async c => await Write(c, await AddToRoom(c, data)));
            api.MapDelete("rooms/{id}/users/{userId}", (HttpContext c, string id, string userId) => WithRoom(c, data, id, (user, room) =>
            {
                if (userId != user.Id && room.CreatorId != user.Id)
                {
                    return Results.StatusCode(403);
                }
                lock (room)
                {
                    room.Users.Remove(userId);
                }
                return Ok(RoomJson(c, room));
            }));
            api.MapPost("rooms/{id}/presenter", async c => await Write(c, await ChangePresenter(c, data)));

            api.MapGet("notifications", (HttpContext c) => WithUser(c, data, user => Ok(new JsonObject
            {
                ["items"] = new JsonArray(NotificationsOf(data, user).Select(n => NotificationJson(data, user, n)).ToArray<JsonNode>())
            })));
            api.MapPut("notifications/{id}/read", async c => await Write(c, await MarkRead(c, data)));
            api.MapGet("notifications/{id}/maintenance", (HttpContext c, string id, string timeZone, bool? isDst) =>
                WithUser(c, data, user => MaintenanceMessage(data, user, id, timeZone)));

            api.MapGet("sharedlinks/{code}", (HttpContext c, string code) => WithUser(c, data, user =>
            {
                var link = data.FindSharedLink(code);
                return link == null ? Results.NotFound() : Ok(SharedLinkJson(data, link));
            }));
            api.MapMethods("sharedlinks/{code}/comments", new[] { "POST", "PUT" }, async c => await Write(c, await PostComment(c, data)));

            // Licences are never granted, returned or reserved here.
            api.Map("licenses/{**rest}", () => Results.Json(new JsonObject
            {
                ["error"] = "licence_refused",
                ["error_description"] = "This server grants no licences."
            }, Data.Json, statusCode: 403));
        }

        // --- request and response helpers ---

        static IResult Ok(JsonNode node)
        {
            return Results.Json(node, Data.Json);
        }

        static IResult Error(int status, string error, string description)
        {
            return Results.Json(new JsonObject { ["error"] = error, ["error_description"] = description }, Data.Json, statusCode: status);
        }

        static Task Write(HttpContext context, IResult result)
        {
            return result.ExecuteAsync(context);
        }

        // The request's fields: a form (url-encoded or multipart, whose JSON parts are read as
        // JSON), a JSON body (sent as text/json), and the query string, in that order.
        public static async Task<JsonObject> Body(HttpContext context)
        {
            var result = new JsonObject();
            var request = context.Request;
            if (request.HasFormContentType)
            {
                var form = await request.ReadFormAsync();
                foreach (var pair in form)
                {
                    var text = pair.Value.ToString();
                    result[pair.Key] = TryParseJson(text) ?? JsonValue.Create(text);
                }
            }
            else if (request.ContentLength != 0)
            {
                using var reader = new StreamReader(request.Body, Encoding.UTF8);
                var text = await reader.ReadToEndAsync();
                var node = TryParseJson(text);
                if (node is JsonObject obj)
                {
                    result = obj;
                }
                else if (node != null)
                {
                    result["value"] = node;
                }
            }
            foreach (var pair in request.Query)
            {
                if (!result.ContainsKey(pair.Key))
                {
                    result[pair.Key] = pair.Value.ToString();
                }
            }
            return result;
        }

        static JsonNode TryParseJson(string text)
        {
            var trimmed = text?.TrimStart();
            if (string.IsNullOrEmpty(trimmed) || (trimmed[0] != '{' && trimmed[0] != '[' && trimmed != "true" && trimmed != "false"))
            {
                return null;
            }
            try
            {
                return JsonNode.Parse(text);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        // Field lookup without regard to case, as the program's JSON reader does.
        static string Field(JsonObject body, string name)
        {
            var pair = body.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase));
            return pair.Value?.ToString();
        }

        static JsonNode FieldNode(JsonObject body, string name)
        {
            return body.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
        }

        static string BearerToken(HttpContext context)
        {
            var header = context.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null;
        }

        public static UserRecord CurrentUser(HttpContext context, Data data)
        {
            var session = data.SessionOf(BearerToken(context));
            return session == null ? null : data.FindUser(session.UserId);
        }

        static IResult WithSession(HttpContext context, Data data, Func<Session, IResult> action)
        {
            var session = data.SessionOf(BearerToken(context));
            return session == null ? Results.Unauthorized() : action(session);
        }

        static IResult WithUser(HttpContext context, Data data, Func<UserRecord, IResult> action)
        {
            var user = CurrentUser(context, data);
            return user == null ? Results.Unauthorized() : action(user);
        }

        static IResult WithProject(HttpContext context, Data data, string id, Func<UserRecord, JsonObject, IResult> action)
        {
            return WithUser(context, data, user =>
            {
                var project = data.FindProject(id);
                if (project == null)
                {
                    return Results.NotFound();
                }
                return data.CanSee(project, user) ? action(user, project) : Results.StatusCode(403);
            });
        }

        static IResult WithRoom(HttpContext context, Data data, string id, Func<UserRecord, RoomRecord, IResult> action)
        {
            return WithUser(context, data, user => data.Rooms.TryGetValue(id ?? "", out var room) ? action(user, room) : Results.NotFound());
        }

        static string Sha1(byte[] bytes)
        {
            return Convert.ToHexString(SHA1.HashData(bytes)).ToLowerInvariant();
        }

        // --- sign-in ---

        static JsonObject TokenResponse(Session session, string scope)
        {
            return new JsonObject
            {
                ["access_token"] = session.AccessToken,
                ["refresh_token"] = session.RefreshToken,
                ["matrix_token"] = scope != null && scope.Split(' ').Contains("matrix") ? Data.NewToken() : null,
                ["token_type"] = "Bearer",
                ["expires_in"] = 3600,
                ["license"] = null,
            };
        }

        static IResult Token(JsonObject body, Data data)
        {
            var grantType = Field(body, "grant_type");
            var username = Field(body, "username");
            var sharedLinkCode = Field(body, "sharedLinkCode");
            var scope = Field(body, "scope");

            if (!string.IsNullOrEmpty(sharedLinkCode) && data.FindSharedLink(sharedLinkCode) == null)
            {
                return Error(400, "invalid_grant", "The shared link is not valid.");
            }

            if (grantType == "refresh_token")
            {
                var refreshToken = Field(body, "refresh_token");
                if (refreshToken == null || !data.SessionsByRefresh.TryGetValue(refreshToken, out var session) || session.Revoked)
                {
                    return Error(400, "invalid_grant", "The refresh token is not valid.");
                }
                data.SessionsByAccess.TryRemove(session.AccessToken, out _);
                session.AccessToken = Data.NewToken();
                data.SessionsByAccess[session.AccessToken] = session;
                return Ok(TokenResponse(session, scope));
            }

            if (grantType == "password")
            {
                if (string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(sharedLinkCode))
                {
                    var guest = new UserRecord
                    {
                        Id = Data.NewId(),
                        Username = "guest-" + Data.NewToken().Substring(0, 8),
                        EmailConfirmed = true,
                        IsGuest = true,
                    };
                    data.AddUser(guest);
                    return Ok(TokenResponse(data.OpenSession(guest), scope));
                }

                var user = string.IsNullOrEmpty(username) ? null : data.FindUser(username);
                if (user == null || user.IsGuest || user.Password != Field(body, "password"))
                {
                    return Error(400, "invalid_grant", "The username or password is incorrect.");
                }
                if (!user.EmailConfirmed)
                {
                    return Error(400, "invalid_grant", EmailNotConfirmed);
                }
                return Ok(TokenResponse(data.OpenSession(user), scope));
            }

            return Error(400, "unsupported_grant_type", $"Grant type '{grantType}' is not supported.");
        }

        static IResult Register(JsonObject body, Data data)
        {
            var errors = new JsonObject();
            void Fail(string field, string message)
            {
                var list = errors[field] as JsonArray ?? new JsonArray();
                list.Add(message);
                errors[field] = list;
            }

            var username = Field(body, "username");
            var email = Field(body, "email");
            var password = Field(body, "password");

            if (string.IsNullOrWhiteSpace(username))
            {
                Fail("username", "The Username field is required.");
            }
            else if (data.FindUser(username) != null)
            {
                Fail("username", $"Username '{username}' is already taken.");
            }
            if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
            {
                Fail("email", "The Email field is not a valid e-mail address.");
            }
            else if (data.FindUser(email) != null)
            {
                Fail("email", $"Email '{email}' is already taken.");
            }
            if (string.IsNullOrEmpty(password))
            {
                Fail("password", "The Password field is required.");
            }
            if (password != Field(body, "confirmPassword"))
            {
                Fail("confirmPassword", "The password and confirmation password do not match.");
            }
            foreach (var field in data.ProfileFields.OfType<JsonObject>())
            {
                var name = Data.Str(field, "name");
                if (field["isEnabled"]?.GetValue<bool>() == true && field["isRequired"]?.GetValue<bool>() == true
                    && string.IsNullOrWhiteSpace(Field(body, name)))
                {
                    Fail(char.ToLowerInvariant(name[0]) + name.Substring(1), $"The {name} field is required.");
                }
            }

            if (errors.Count > 0)
            {
                return Results.Json(new JsonObject { ["errors"] = errors, ["title"] = "One or more validation errors occurred." }, Data.Json, statusCode: 400);
            }

            var user = new UserRecord
            {
                Id = Data.NewId(),
                Username = username,
                Email = email,
                Password = password,
                EmailConfirmed = false,
                ConfirmationCode = RandomNumberGenerator.GetInt32(100000, 1000000).ToString(CultureInfo.InvariantCulture),
                Profile = new JsonObject { ["name"] = Field(body, "name") ?? username },
            };
            data.AddUser(user);
            data.SendMail(email, $"Confirmation code for '{username}': {user.ConfirmationCode}");
            return Results.Ok();
        }

        static IResult ConfirmEmail(JsonObject body, Data data)
        {
            var user = data.FindUser(Field(body, "id") ?? "");
            if (user == null || user.ConfirmationCode == null || user.ConfirmationCode != Field(body, "code"))
            {
                return Error(400, "invalid_code", "The confirmation code is not valid.");
            }
            user.EmailConfirmed = true;
            user.ConfirmationCode = null;
            return Results.Ok();
        }

        static IResult ResendConfirmation(string email, Data data)
        {
            var user = data.FindUser(email);
            if (user == null)
            {
                return Results.NotFound();
            }
            if (!user.EmailConfirmed)
            {
                user.ConfirmationCode = RandomNumberGenerator.GetInt32(100000, 1000000).ToString(CultureInfo.InvariantCulture);
                data.SendMail(user.Email, $"Confirmation code for '{user.Username}': {user.ConfirmationCode}");
            }
            return Results.Ok();
        }

        static IResult ForgotPassword(JsonObject body, Data data)
        {
            var email = Field(body, "email");
            if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
            {
                return Results.Json(new JsonObject { ["email"] = new JsonArray("The Email field is not a valid e-mail address.") }, Data.Json, statusCode: 400);
            }
            var user = data.FindUser(email);
            if (user != null && user.Email != null)
            {
                data.SendMail(user.Email, $"A password reset was asked for '{user.Username}'.");
            }
            return Results.Ok();
        }

        // A QR code names a sign-in that the user already approved on the portal (qrcodes.json:
        // code to username); posting it opens a session that the check then hands over.
        static IResult PostQr(JsonObject body, Data data)
        {
            var code = Field(body, "qrCode");
            if (code == null || !data.QrCodes.TryGetValue(code, out var username) || data.FindUser(username) == null)
            {
                return Results.NotFound();
            }
            var qr = new QrSession { Id = Data.NewId(), UserId = data.FindUser(username).Id };
            data.QrSessions[qr.Id] = qr;
            return Ok(new JsonObject { ["sessionId"] = qr.Id });
        }

        static IResult CheckQr(JsonObject body, Data data)
        {
            var id = Field(body, "sessionId");
            if (id == null || !data.QrSessions.TryGetValue(id, out var qr))
            {
                return Results.NotFound();
            }
            var user = data.FindUser(qr.UserId);
            qr.Session ??= data.OpenSession(user, qr.Id);
            return Ok(new JsonObject
            {
                ["waiting"] = false,
                ["username"] = user.Username,
                ["refreshToken"] = qr.Session.RefreshToken,
            });
        }

        static async Task<IResult> RevokeQr(HttpContext context, JsonObject body, Data data)
        {
            var id = Field(body, "sessionId");
            if (id == null || !data.QrSessions.TryRemove(id, out _))
            {
                return Results.Text("false");
            }
            foreach (var session in data.SessionsByAccess.Values.Where(s => s.Id == id))
            {
                session.Revoked = true;
            }
            var hub = context.RequestServices.GetRequiredService<IHubContext<UserActivityHub>>();
            await hub.Clients.Group(UserActivityHub.SessionGroup(id)).SendAsync("SessionRevoked");
            return Results.Text("true");
        }

        // --- users ---

        static JsonObject UserJson(UserRecord user)
        {
            return new JsonObject { ["id"] = user.Id, ["username"] = user.Username, ["email"] = user.Email };
        }

        static JsonObject ProfileJson(UserRecord user)
        {
            var profile = new JsonObject { ["id"] = user.Id, ["name"] = user.Username };
            foreach (var pair in user.Profile)
            {
                profile[pair.Key] = pair.Value?.DeepClone();
            }
            return profile;
        }

        static async Task<IResult> SetProfile(HttpContext context, Data data)
        {
            var user = CurrentUser(context, data);
            if (user == null)
            {
                return Results.Unauthorized();
            }
            if (context.Request.RouteValues["id"]?.ToString() != user.Id)
            {
                return Results.StatusCode(403);
            }
            var body = await Body(context);
            foreach (var name in new[] { "name", "avatarName", "avatarColor", "avatarColor2", "avatarColor3", "avatarColor4", "avatarColor5" })
            {
                var value = Field(body, name);
                if (value != null)
                {
                    user.Profile[name] = value;
                }
            }
            return Ok(ProfileJson(user));
        }

        // --- projects, files and publishes ---

        static JsonObject ProjectJson(JsonObject project)
        {
            var result = (JsonObject)project.DeepClone();
            result.Remove("members");
            result.Remove("publish");
            return result;
        }

        static JsonObject ProjectsAndPublishes(Data data, UserRecord user, string jobType)
        {
            var items = new JsonArray();
            foreach (var project in data.ProjectsOf(user))
            {
                var id = Data.Str(project, "id");
                var publish = data.Publishes.Values
                    .Where(p => Data.Str(p, "projectId") == id && string.Equals(Data.Str(p, "jobType"), jobType, StringComparison.OrdinalIgnoreCase))
                    .LastOrDefault();
                if (publish != null)
                {
                    items.Add(new JsonObject { ["project"] = ProjectJson(project), ["publish"] = publish.DeepClone() });
                }
            }
            return new JsonObject { ["canEdit"] = data.Features["canEdit"]?.DeepClone() ?? false, ["items"] = items };
        }

        static string PublishedProjectId(Data data, string id)
        {
            return data.Publishes.TryGetValue(id, out var publish) ? Data.Str(publish, "projectId") : id;
        }

        static IResult ServeFile(Data data, string projectId, string path)
        {
            if (data.UploadedFiles.TryGetValue(projectId + "/" + path, out var uploaded))
            {
                return Results.Bytes(uploaded, "application/octet-stream");
            }
            var full = data.ProjectFile(projectId, path);
            if (full == null || !File.Exists(full))
            {
                return Results.NotFound();
            }
            return Results.File(full, "application/octet-stream", enableRangeProcessing: true);
        }

        static IResult ServePublishFile(Data data, string publishId, string platform, string language, string name)
        {
            var projectFolder = data.ProjectFolder(PublishedProjectId(data, publishId));
            foreach (var candidate in new[]
            {
                Path.Combine(projectFolder, "publish", platform, language, name),
                Path.Combine(projectFolder, "publish", name),
            })
            {
                var full = Path.GetFullPath(candidate);
                if (full.StartsWith(data.Folder) && File.Exists(full))
                {
                    return Results.File(full, "application/xml");
                }
            }
            return Results.NotFound();
        }

        // The files of each project's commits that a later commit replaced, by "<project id>/<commit>".
        static readonly ConditionalWeakTable<Data, ConcurrentDictionary<string, SortedDictionary<string, byte[]>>> Replaced = new();

        // A project's files at a commit: at its head (no ref, or the head's id) the data folder's
        // files with those committed since start over them, at an earlier commit the files kept when
        // it was replaced; null for a commit this server never had.
        static SortedDictionary<string, byte[]> Files(Data data, JsonObject project, string commit)
        {
            var projectId = Data.Str(project, "id");
            if (!string.IsNullOrEmpty(commit) && commit != Data.Str(project, "headCommit"))
            {
                return Replaced.GetOrCreateValue(data).TryGetValue(projectId + "/" + commit, out var kept) ? kept : null;
            }
            var root = Path.Combine(data.ProjectFolder(projectId), "files");
            var files = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
            if (Directory.Exists(root))
            {
                foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                {
                    files[Path.GetRelativePath(root, file).Replace('\\', '/')] = File.ReadAllBytes(file);
                }
            }
            foreach (var pair in data.UploadedFiles.Where(p => p.Key.StartsWith(projectId + "/")))
            {
                files[pair.Key.Substring(projectId.Length + 1)] = pair.Value;
            }
            return files;
        }

        // A file's id as a git host lists it: the SHA-1 of "blob <length>\0" and the file's bytes.
        static string BlobSha(byte[] bytes)
        {
            return Sha1(Encoding.ASCII.GetBytes($"blob {bytes.Length}\0").Concat(bytes).ToArray());
        }

        static IResult Contents(HttpContext context, Data data, JsonObject project)
        {
            var result = new JsonArray();
            var projectId = Data.Str(project, "id");
            var baseUrl = $"{context.Request.Scheme}://{context.Request.Host}{ApiPath}/projects/{projectId}/files/";
            var files = Files(data, project, context.Request.Query["ref"]);
            if (files == null)
            {
                return Results.NotFound();
            }
            foreach (var pair in files)
            {
                result.Add(new JsonObject
                {
                    ["size"] = pair.Value.Length,
                    ["lfsSize"] = 0,
                    ["name"] = Path.GetFileName(pair.Key),
                    ["path"] = pair.Key,
                    ["sha"] = BlobSha(pair.Value),
                    ["url"] = baseUrl + pair.Key,
                    ["gitUrl"] = baseUrl + pair.Key,
                });
            }
            return Ok(result);
        }

        static async Task<IResult> AddFile(HttpContext context, Data data)
        {
            var user = CurrentUser(context, data);
            var projectId = context.Request.RouteValues["id"]?.ToString();
            var project = data.FindProject(projectId);
            if (user == null)
            {
                return Results.Unauthorized();
            }
            if (project == null || !data.CanSee(project, user) || !context.Request.HasFormContentType)
            {
                return project == null ? Results.NotFound() : Results.BadRequest();
            }
            var form = await context.Request.ReadFormAsync();
            var directory = form["projectDirectory"].ToString().Trim('/');
            var result = new JsonArray();
            foreach (var file in form.Files.Where(f => f.Name == "File"))
            {
                var bytes = await ReadAll(file);
                var path = string.IsNullOrEmpty(directory) ? file.FileName : directory + "/" + file.FileName;
                data.UploadedFiles[projectId + "/" + path] = bytes;
                result.Add(new JsonObject { ["assetKey"] = path, ["projectPath"] = path, ["fileHash"] = Sha1(bytes), ["subAssets"] = new JsonArray() });
            }
            return Ok(result);
        }

        static async Task<IResult> Commit(HttpContext context, Data data)
        {
            var user = CurrentUser(context, data);
            var projectId = context.Request.RouteValues["id"]?.ToString();
            var project = data.FindProject(projectId);
            if (user == null)
            {
                return Results.Unauthorized();
            }
            if (project == null || !data.CanSee(project, user) || !context.Request.HasFormContentType)
            {
                return project == null ? Results.NotFound() : Results.BadRequest();
            }
            var form = await context.Request.ReadFormAsync();
            var paths = form["filePaths"];
            var files = form.Files.Where(f => f.Name == "files").ToList();
            if (files.Count == 0 || files.Count != paths.Count)
            {
                return Results.BadRequest();
            }
            var hash = new StringBuilder(Data.Str(project, "headCommit") ?? "");
            Replaced.GetOrCreateValue(data)[projectId + "/" + hash] = Files(data, project, null);
            for (int i = 0; i < files.Count; i++)
            {
                var bytes = await ReadAll(files[i]);
                data.UploadedFiles[projectId + "/" + paths[i]] = bytes;
                hash.Append(paths[i]).Append(Sha1(bytes));
            }
            hash.Append(form["branch"]).Append(form["message"]);
            var head = Sha1(Encoding.UTF8.GetBytes(hash.ToString()));
            project["headCommit"] = head;
            return Ok(new JsonObject { ["headCommit"] = head });
        }

        static async Task<byte[]> ReadAll(IFormFile file)
        {
            using var stream = new MemoryStream();
            await file.CopyToAsync(stream);
            return stream.ToArray();
        }

        // A publish here finishes at once: the files are those in the project's data folder.
        static async Task<IResult> PostPublish(HttpContext context, Data data)
        {
            var user = CurrentUser(context, data);
            if (user == null)
            {
                return Results.Unauthorized();
            }
            var body = await Body(context);
            var project = data.FindProject(Field(body, "projectId"));
            if (project == null || !data.CanSee(project, user))
            {
                return Results.NotFound();
            }
            var publish = new JsonObject
            {
                ["id"] = Data.NewId(),
                ["status"] = 3,
                ["projectId"] = Data.Str(project, "id"),
                ["jobType"] = Field(body, "jobType"),
                ["includedFiles"] = FieldNode(body, "includedFiles")?.DeepClone(),
                ["includedOutputs"] = FieldNode(body, "includedOutputs")?.DeepClone(),
            };
            data.Publishes[Data.Str(publish, "id")] = publish;
            return Ok(publish);
        }

        // --- rooms ---

        static JsonObject RoomJson(HttpContext context, RoomRecord room)
        {
            var host = context.Request.Host.Host;
            var port = context.Request.Host.Port ?? (context.Request.IsHttps ? 443 : 80);
            lock (room)
            {
                return new JsonObject
                {
                    ["id"] = room.Id,
                    ["name"] = room.Name,
                    ["startingLesson"] = room.StartingLesson,
                    ["projectId"] = room.ProjectId,
                    ["projectName"] = room.ProjectName,
                    ["serverAddress"] = (context.Request.IsHttps ? "wss://" : "ws://") + host,
                    ["serverPort"] = port,
                    ["voipAddress"] = host,
                    ["voipPort"] = port,
                    ["voipPassword"] = room.VoipPassword,
                    ["creationDate"] = room.CreationDate,
                    ["creatorId"] = room.CreatorId,
                    ["presenterId"] = room.PresenterId,
                    ["users"] = new JsonArray(room.Users.Select(u => (JsonNode)u).ToArray()),
                };
            }
        }

        static async Task<IResult> CreateRoom(HttpContext context, Data data)
        {
            var user = CurrentUser(context, data);
            if (user == null)
            {
                return Results.Unauthorized();
            }
            var body = await Body(context);
            var project = data.FindProject(Field(body, "projectId"));
            if (project == null || !data.CanSee(project, user))
            {
                return Results.NotFound();
            }
            var room = new RoomRecord
            {
                Id = Data.NewId(),
                StartingLesson = Field(body, "startingLesson"),
                ProjectId = Data.Str(project, "id"),
                ProjectName = Data.Str(project, "name"),
                CreatorId = user.Id,
                PresenterId = user.Id,
                VoipPassword = Data.NewToken().Substring(0, 12),
                CreationDate = DateTime.UtcNow,
            };
            room.Name = $"{room.ProjectName} - {room.StartingLesson}";
            room.Users.Add(user.Id);
            foreach (var invited in (FieldNode(body, "users") as JsonArray ?? new JsonArray()).Select(n => data.FindUser(n?.ToString() ?? "")))
            {
                if (invited != null && !room.Users.Contains(invited.Id))
                {
                    room.Users.Add(invited.Id);
                    Invite(data, room, user, invited);
                }
            }
            data.Rooms[room.Id] = room;
            return Ok(RoomJson(context, room));
        }

        static void Invite(Data data, RoomRecord room, UserRecord sender, UserRecord invited)
        {
            lock (data.Notifications)
            {
                data.Notifications.Add(new NotificationRecord
                {
                    Id = Data.NewId(),
                    Type = 2,
                    UserId = invited.Id,
                    SenderId = sender.Id,
                    SubjectId = room.Id,
                    CreationDate = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                });
            }
        }

        static async Task<IResult> AddToRoom(HttpContext context, Data data)
        {
            var user = CurrentUser(context, data);
            if (user == null)
            {
                return Results.Unauthorized();
            }
            if (!data.Rooms.TryGetValue(context.Request.RouteValues["id"]?.ToString() ?? "", out var room))
            {
                return Results.NotFound();
            }
            var body = await Body(context);
            var added = data.FindUser(Field(body, "id") ?? "") ?? data.FindUser(Field(body, "username") ?? "");
            if (added == null)
            {
                return Results.NotFound();
            }
            if (!room.Users.Contains(user.Id))
            {
                return Results.StatusCode(403);
            }
            lock (room)
            {
                if (room.Users.Contains(added.Id))
                {
                    added = null;
                }
                else
                {
                    room.Users.Add(added.Id);
                }
            }
            if (added != null)
            {
                Invite(data, room, user, added);
            }
            return Ok(RoomJson(context, room));
        }

        static async Task<IResult> ChangePresenter(HttpContext context, Data data)
        {
            var user = CurrentUser(context, data);
            if (user == null)
            {
                return Results.Unauthorized();
            }
            if (!data.Rooms.TryGetValue(context.Request.RouteValues["id"]?.ToString() ?? "", out var room))
            {
                return Results.NotFound();
            }
            var presenter = Field(await Body(context), "id");
            lock (room)
            {
                if (!room.Users.Contains(user.Id) || presenter == null || !room.Users.Contains(presenter))
                {
                    return Results.StatusCode(403);
                }
                room.PresenterId = presenter;
            }
            return Ok(RoomJson(context, room));
        }

        // --- notifications ---

        static IEnumerable<NotificationRecord> NotificationsOf(Data data, UserRecord user)
        {
            lock (data.Notifications)
            {
                return data.Notifications.Where(n => n.UserId == null || n.UserId == user.Id).ToList();
            }
        }

        static JsonObject NotificationJson(Data data, UserRecord user, NotificationRecord notification)
        {
            return new JsonObject
            {
                ["id"] = notification.Id,
                ["type"] = notification.Type,
                ["read"] = data.ReadNotifications.TryGetValue(user.Id + "/" + notification.Id, out var read) && read,
                ["userId"] = notification.UserId ?? user.Id,
                ["senderId"] = notification.SenderId,
                ["creationDate"] = notification.CreationDate,
                ["subjectId"] = notification.SubjectId,
            };
        }

        static async Task<IResult> MarkRead(HttpContext context, Data data)
        {
            var user = CurrentUser(context, data);
            if (user == null)
            {
                return Results.Unauthorized();
            }
            var id = context.Request.RouteValues["id"]?.ToString();
            if (!NotificationsOf(data, user).Any(n => n.Id == id))
            {
                return Results.NotFound();
            }
            var body = await Body(context);
            data.ReadNotifications[user.Id + "/" + id] = Field(body, "value") != "false";
            return Results.Ok();
        }

        // The notice's title and description, with its times given in the caller's time zone.
        static IResult MaintenanceMessage(Data data, UserRecord user, string id, string timeZone)
        {
            var notification = NotificationsOf(data, user).FirstOrDefault(n => n.Id == id && n.Title != null);
            if (notification == null)
            {
                return Results.NotFound();
            }
            var zone = TimeZoneInfo.Utc;
            try
            {
                if (!string.IsNullOrEmpty(timeZone))
                {
                    zone = TimeZoneInfo.FindSystemTimeZoneById(timeZone);
                }
            }
            catch (Exception e) when (e is TimeZoneNotFoundException || e is InvalidTimeZoneException)
            {
            }
            string Local(string utc)
            {
                var time = DateTime.Parse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                return TimeZoneInfo.ConvertTimeFromUtc(time, zone).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            }
            var description = notification.Description ?? "";
            if (notification.StartUtc != null && notification.EndUtc != null)
            {
                description += $" From {Local(notification.StartUtc)} to {Local(notification.EndUtc)} ({zone.Id}).";
            }
            return Ok(new JsonObject { ["title"] = notification.Title, ["description"] = description.Trim() });
        }

        // --- shared links and review comments ---

        static JsonObject SharedLinkJson(Data data, JsonObject link)
        {
            var result = (JsonObject)link.DeepClone();
            result.Remove("code");
            var roomId = Data.Str(link, "roomId");
            result["hasMultiplayerRoom"] = roomId != null && data.Rooms.ContainsKey(roomId);
            return result;
        }

        static async Task<IResult> PostComment(HttpContext context, Data data)
        {
            var user = CurrentUser(context, data);
            if (user == null)
            {
                return Results.Unauthorized();
            }
            var code = context.Request.RouteValues["code"]?.ToString();
            var link = data.FindSharedLink(code);
            if (link == null)
            {
                return Results.NotFound();
            }
            var body = await Body(context);
            var comment = new JsonObject
            {
                ["id"] = Data.NewId(),
                ["sharedLinkId"] = code,
                ["comment"] = Field(body, "comment"),
                ["commentDetails"] = Field(body, "commentDetails"),
                ["addedByUserName"] = user.Username,
                ["addedByUserId"] = user.Id,
                ["lessonName"] = Data.Str(link, "lessonName"),
                ["lessonState"] = Field(body, "lessonState"),
                ["dateAdded"] = DateTime.UtcNow,
                ["priority"] = int.TryParse(Field(body, "priority"), out var priority) ? priority : 1,
                ["status"] = int.TryParse(Field(body, "status"), out var status) ? status : 0,
                ["lessonStateGuid"] = Guid.TryParse(Field(body, "lessonStateGuid"), out var guid) ? guid.ToString() : Guid.Empty.ToString(),
                ["metaData"] = FieldNode(body, "metadata")?.DeepClone(),
            };
            if (context.Request.HasFormContentType)
            {
                var screenshot = context.Request.Form.Files["Screenshot"];
                if (screenshot != null)
                {
                    data.UploadedFiles["comments/" + Data.Str(comment, "id") + "/" + screenshot.FileName] = await ReadAll(screenshot);
                }
            }
            var list = data.Comments.GetOrAdd(code, _ => new List<JsonObject>());
            lock (list)
            {
                list.Add(comment);
            }
            return Ok(comment);
        }
    }
}
