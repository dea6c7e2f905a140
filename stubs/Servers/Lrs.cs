// Small xAPI LRS (learning record store) at /api/v1/xapi: stores statements in memory and answers
// the statement queries, documents (state, activity and agent profiles), agents, activities and
// about resources that the program's HttpXapiProtocol sends. Credentials come from data/lrs.json;
// the portal's own access tokens are taken too.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace Servers
{
    public class Lrs
    {
        public const string Path = Portal.ApiPath + "/xapi";
        const string VersionHeader = "X-Experience-API-Version";
        const string VoidedVerb = "http://adlnet.gov/expapi/verbs/voided";
        const int DefaultLimit = 100;

        class Document
        {
            public byte[] Content;
            public string ContentType;
            public string ETag;
            public DateTime Updated;
        }

        readonly Data _data;
        readonly object _lock = new object();
        readonly List<JsonObject> _statements = new List<JsonObject>();
        readonly Dictionary<string, byte[]> _attachments = new Dictionary<string, byte[]>();
        readonly Dictionary<string, Document> _documents = new Dictionary<string, Document>();

        public Lrs(Data data)
        {
            _data = data;
        }

        public static void Map(WebApplication app, Data data)
        {
            var lrs = new Lrs(data);
            var group = app.MapGroup(Path);
            group.MapGet("about", (HttpContext c) => lrs.About(c));
            group.MapPost("statements", (HttpContext c) => lrs.Guard(c, lrs.PostStatements));
            group.MapPut("statements", (HttpContext c) => lrs.Guard(c, lrs.PutStatement));
            group.MapGet("statements", (HttpContext c) => lrs.Guard(c, lrs.GetStatements));
            group.MapGet("agents", (HttpContext c) => lrs.Guard(c, lrs.GetAgent));
            group.MapGet("activities", (HttpContext c) => lrs.Guard(c, lrs.GetActivity));
            foreach (var (resource, idName) in new[] { ("activities/state", "stateId"), ("activities/profile", "profileId"), ("agents/profile", "profileId") })
            {
                Task<IResult> Document(HttpContext c) => lrs.DocumentRequest(c, resource, idName);
                group.MapMethods(resource, new[] { "GET", "HEAD", "PUT", "POST", "DELETE" }, (HttpContext c) => lrs.Guard(c, Document));
            }
        }

        // Every resource but about wants the version header and the LRS's credentials.
        async Task Guard(HttpContext context, Func<HttpContext, Task<IResult>> action)
        {
            context.Response.Headers[VersionHeader] = "1.0.3";
            var version = context.Request.Headers[VersionHeader].ToString();
            IResult result;
            if (!version.StartsWith("1.0"))
            {
                result = Results.BadRequest($"Missing or unsupported {VersionHeader} header: '{version}'.");
            }
            else if (!Authorized(context))
            {
                result = Results.Unauthorized();
            }
            else
            {
                result = await action(context);
            }
            await result.ExecuteAsync(context);
        }

        bool Authorized(HttpContext context)
        {
            var header = context.Request.Headers.Authorization.ToString();
            if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return Portal.CurrentUser(context, _data) != null;
            }
            if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string pair;
            try
            {
                pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
            }
            catch (FormatException)
            {
                return false;
            }
            return (_data.Lrs["credentials"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .Any(c => Data.Str(c, "key") + ":" + Data.Str(c, "secret") == pair);
        }

        IResult About(HttpContext context)
        {
            context.Response.Headers[VersionHeader] = "1.0.3";
            return Results.Json(new JsonObject
            {
                ["version"] = _data.Lrs["versions"]?.DeepClone() ?? new JsonArray("1.0.3"),
                ["extensions"] = new JsonObject(),
            }, Data.Json);
        }

        // --- statements ---

        async Task<IResult> PostStatements(HttpContext context)
        {
            var (json, attachments) = await ReadStatementsBody(context);
            var incoming = json is JsonArray array ? array.OfType<JsonObject>().ToList()
                : json is JsonObject single ? new List<JsonObject> { single } : null;
            if (incoming == null || incoming.Count == 0)
            {
                return Results.BadRequest("The body holds no statements.");
            }
            var ids = new JsonArray();
            lock (_lock)
            {
                // When one statement in a batch is rejected, the statements stored before it in
                // the same request stay stored, and the batch's attachments are dropped. The xAPI
                // standard instead has an LRS reject the whole batch and keep none of it.
                foreach (var statement in incoming)
                {
                    var error = Store(statement);
                    if (error != null)
                    {
                        return error;
                    }
                    ids.Add(Data.Str(statement, "id"));
                }
                foreach (var pair in attachments)
                {
                    _attachments[pair.Key] = pair.Value;
                }
            }
            return Results.Json(ids, Data.Json);
        }

        async Task<IResult> PutStatement(HttpContext context)
        {
            var id = context.Request.Query["statementId"].ToString();
            var (json, attachments) = await ReadStatementsBody(context);
            if (string.IsNullOrEmpty(id) || json is not JsonObject statement)
            {
                return Results.BadRequest("PUT needs a statementId and one statement.");
            }
            if (Data.Str(statement, "id") != null && Data.Str(statement, "id") != id)
            {
                return Results.BadRequest("The statement's id differs from statementId.");
            }
            statement["id"] = id;
            lock (_lock)
            {
                var error = Store(statement);
                if (error != null)
                {
                    return error;
                }
                foreach (var pair in attachments)
                {
                    _attachments[pair.Key] = pair.Value;
                }
            }
            return Results.NoContent();
        }

        // Adds one statement: an id and timestamp if it has none, the stored time, the version.
        IResult Store(JsonObject statement)
        {
            // Only an actor, a verb id and an object are checked, and any other shape is accepted.
            // An LRS that follows xAPI rejects statements that break the standard's format rules.
            if (statement["actor"] == null || statement["verb"]?["id"] == null || statement["object"] == null)
            {
                return Results.BadRequest("A statement needs an actor, a verb with an id and an object.");
            }
            var id = Data.Str(statement, "id");
            if (id != null)
            {
                if (!Guid.TryParse(id, out _))
                {
                    return Results.BadRequest($"Statement id '{id}' is not a UUID.");
                }
                if (_statements.Any(s => Data.Str(s, "id") == id))
                {
                    return Results.Conflict($"Statement '{id}' is stored already.");
                }
            }
            var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            statement["id"] = id ?? Data.NewId();
            statement["timestamp"] ??= now;
            statement["stored"] = now;
            statement["version"] ??= "1.0.0";
            _statements.Add(statement);
            return null;
        }

        static async Task<(JsonNode, Dictionary<string, byte[]>)> ReadStatementsBody(HttpContext context)
        {
            var attachments = new Dictionary<string, byte[]>();
            var contentType = context.Request.ContentType ?? "";
            if (contentType.StartsWith("multipart/mixed", StringComparison.OrdinalIgnoreCase))
            {
                var boundary = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(contentType).Boundary).Value;
                var reader = new MultipartReader(boundary, context.Request.Body);
                JsonNode json = null;
                for (var section = await reader.ReadNextSectionAsync(); section != null; section = await reader.ReadNextSectionAsync())
                {
                    using var buffer = new MemoryStream();
                    await section.Body.CopyToAsync(buffer);
                    if (json == null)
                    {
                        json = JsonNode.Parse(buffer.ToArray());
                    }
                    else if (section.Headers.TryGetValue("X-Experience-API-Hash", out var hash))
                    {
                        attachments[hash.ToString()] = buffer.ToArray();
                    }
                }
                return (json, attachments);
            }
            using var text = new StreamReader(context.Request.Body, Encoding.UTF8);
            var body = await text.ReadToEndAsync();
            return (string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body), attachments);
        }

        /// <summary>
        /// Never sets the X-Experience-API-Consistent-Through header, which the xAPI standard
        /// requires on statement responses. It also ignores the format parameter, so requests for
        /// ids or canonical format still get full statements.
        /// </summary>
        async Task<IResult> GetStatements(HttpContext context)
        {
            var query = context.Request.Query;
            var withAttachments = string.Equals(query["attachments"], "true", StringComparison.OrdinalIgnoreCase);
            List<JsonObject> page;
            string more = null;
            lock (_lock)
            {
                var statementId = query["statementId"].ToString();
                var voidedId = query["voidedStatementId"].ToString();
                if (statementId != "" || voidedId != "")
                {
                    var found = _statements.FirstOrDefault(s => Data.Str(s, "id") == (statementId != "" ? statementId : voidedId));
                    if (found == null || IsVoided(Data.Str(found, "id")) != (voidedId != ""))
                    {
                        return Results.NotFound();
                    }
                    return Respond(context, new List<JsonObject> { found }, found, withAttachments);
                }

                var agent = ParseJson(query["agent"]) as JsonObject;
                var verb = query["verb"].ToString();
                var activity = query["activity"].ToString();
                var registration = query["registration"].ToString();
                var relatedActivities = string.Equals(query["related_activities"], "true", StringComparison.OrdinalIgnoreCase);
                var relatedAgents = string.Equals(query["related_agents"], "true", StringComparison.OrdinalIgnoreCase);
                var since = ParseDate(query["since"]);
                var until = ParseDate(query["until"]);
                var ascending = string.Equals(query["ascending"], "true", StringComparison.OrdinalIgnoreCase);
                var limit = int.TryParse(query["limit"], out var l) && l > 0 ? Math.Min(l, DefaultLimit) : DefaultLimit;
                var offset = int.TryParse(query["more"], out var o) && o > 0 ? o : 0;

                var matches = _statements
                    .Where(s => Data.Str(s["verb"], "id") != VoidedVerb && !IsVoided(Data.Str(s, "id")))
                    .Where(s => agent == null || SameAgent(s["actor"], agent) || (s["object"] is JsonObject obj && SameAgent(obj, agent))
                        || (relatedAgents && RelatedAgents(s).Any(a => SameAgent(a, agent))))
                    .Where(s => verb == "" || Data.Str(s["verb"], "id") == verb)
                    .Where(s => activity == "" || Data.Str(s["object"], "id") == activity
                        || (relatedActivities && RelatedActivities(s).Contains(activity)))
                    .Where(s => registration == "" || Data.Str(s["context"], "registration") == registration)
                    .Where(s => since == null || ParseDate(Data.Str(s, "stored")) > since)
                    .Where(s => until == null || ParseDate(Data.Str(s, "stored")) <= until)
                    .ToList();
                if (!ascending)
                {
                    matches.Reverse();
                }
                page = matches.Skip(offset).Take(limit).ToList();
                if (offset + page.Count < matches.Count)
                {
                    var rest = query.Where(p => p.Key != "more").Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value.ToString()));
                    more = Path + "/statements?" + string.Join("&", rest.Append("more=" + (offset + page.Count)));
                }
            }
            var result = new JsonObject
            {
                ["statements"] = new JsonArray(page.Select(s => s.DeepClone()).ToArray()),
                ["more"] = more,
            };
            await Task.CompletedTask;
            return Respond(context, page, result, withAttachments);
        }

        // JSON alone, or multipart/mixed with the statements' stored attachments after it.
        IResult Respond(HttpContext context, List<JsonObject> statements, JsonNode json, bool withAttachments)
        {
            var hashes = withAttachments
                ? statements.SelectMany(s => (s["attachments"] as JsonArray ?? new JsonArray()).Select(a => Data.Str(a, "sha2")))
                    .Where(h => h != null && _attachments.ContainsKey(h)).Distinct().ToList()
                : new List<string>();
            // When attachments=true but no stored attachment matches, plain JSON comes back. The
            // xAPI standard answers such a request in multipart/mixed either way.
            if (hashes.Count == 0)
            {
                return Results.Json(json, Data.Json);
            }
            var boundary = "xapi-" + Data.NewToken();
            var body = new MemoryStream();
            void Text(string s) => body.Write(Encoding.UTF8.GetBytes(s));
            Text($"--{boundary}\r\nContent-Type: application/json\r\n\r\n{json.ToJsonString()}\r\n");
            foreach (var hash in hashes)
            {
                var attachment = statements.SelectMany(s => s["attachments"] as JsonArray ?? new JsonArray()).First(a => Data.Str(a, "sha2") == hash);
                Text($"--{boundary}\r\nContent-Type: {Data.Str(attachment, "contentType") ?? "application/octet-stream"}\r\n"
                    + $"Content-Transfer-Encoding: binary\r\nX-Experience-API-Hash: {hash}\r\n\r\n");
                body.Write(_attachments[hash]);
                Text("\r\n");
            }
            Text($"--{boundary}--\r\n");
            return Results.Bytes(body.ToArray(), $"multipart/mixed; boundary={boundary}");
        }

        bool IsVoided(string id)
        {
            return _statements.Any(s => Data.Str(s["verb"], "id") == VoidedVerb && Data.Str(s["object"], "id") == id);
        }

        static IEnumerable<JsonNode> RelatedAgents(JsonObject statement)
        {
            yield return statement["actor"];
            yield return statement["object"];
            yield return statement["authority"];
            yield return statement["context"]?["instructor"];
            yield return statement["context"]?["team"];
            foreach (var member in statement["actor"]?["member"] as JsonArray ?? new JsonArray())
            {
                yield return member;
            }
        }

        static IEnumerable<string> RelatedActivities(JsonObject statement)
        {
            yield return Data.Str(statement["object"], "id");
            if (statement["context"]?["contextActivities"] is JsonObject activities)
            {
                foreach (var group in activities)
                {
                    var list = group.Value as JsonArray ?? new JsonArray(group.Value?.DeepClone());
                    foreach (var item in list)
                    {
                        yield return Data.Str(item, "id");
                    }
                }
            }
        }

        // Two agents are the same when one of their identifiers is.
        static bool SameAgent(JsonNode a, JsonObject b)
        {
            if (a is not JsonObject agent)
            {
                return false;
            }
            foreach (var key in new[] { "mbox", "mbox_sha1sum", "openid" })
            {
                if (Data.Str(b, key) != null && Data.Str(agent, key) == Data.Str(b, key))
                {
                    return true;
                }
            }
            return b["account"] != null && agent["account"] != null
                && Data.Str(agent["account"], "name") == Data.Str(b["account"], "name")
                && Data.Str(agent["account"], "homePage") == Data.Str(b["account"], "homePage");
        }

        static JsonNode ParseJson(string text)
        {
            try
            {
                return string.IsNullOrEmpty(text) ? null : JsonNode.Parse(text);
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
        }

        static DateTime? ParseDate(string text)
        {
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date)
                ? date : null;
        }

        // --- agents and activities ---

        Task<IResult> GetAgent(HttpContext context)
        {
            if (ParseJson(context.Request.Query["agent"]) is not JsonObject agent)
            {
                return Task.FromResult(Results.BadRequest("The agent parameter is missing."));
            }
            var person = new JsonObject { ["objectType"] = "Person" };
            List<JsonObject> known;
            lock (_lock)
            {
                known = _statements.Select(s => s["actor"] as JsonObject).Where(a => SameAgent(a, agent)).Append(agent).ToList();
            }
            foreach (var key in new[] { "name", "mbox", "mbox_sha1sum", "openid", "account" })
            {
                var values = known.Select(a => a[key]).Where(v => v != null).GroupBy(v => v.ToJsonString()).Select(g => g.First().DeepClone()).ToArray();
                if (values.Length > 0)
                {
                    person[key] = new JsonArray(values);
                }
            }
            return Task.FromResult(Results.Json(person, Data.Json));
        }

        Task<IResult> GetActivity(HttpContext context)
        {
            var id = context.Request.Query["activityId"].ToString();
            if (id == "")
            {
                return Task.FromResult(Results.BadRequest("The activityId parameter is missing."));
            }
            JsonNode definition;
            lock (_lock)
            {
                definition = _statements.Select(s => s["object"]).LastOrDefault(o => Data.Str(o, "id") == id && o["definition"] != null)?["definition"];
            }
            var activity = new JsonObject { ["objectType"] = "Activity", ["id"] = id };
            if (definition != null)
            {
                activity["definition"] = definition.DeepClone();
            }
            return Task.FromResult(Results.Json(activity, Data.Json));
        }

        // --- documents: activity state, activity profiles, agent profiles ---

        async Task<IResult> DocumentRequest(HttpContext context, string resource, string idName)
        {
            var query = context.Request.Query;
            var agent = ParseJson(query["agent"]);
            var scope = resource + "|" + query["activityId"] + "|" + (agent == null ? "" : Identifier(agent as JsonObject)) + "|" + query["registration"] + "|";
            var id = query[idName].ToString();
            var method = context.Request.Method;
            lock (_lock)
            {
                _documents.TryGetValue(scope + id, out var existing);
                if (method == "GET" || method == "HEAD")
                {
                    if (id == "")
                    {
                        var since = ParseDate(query["since"]);
                        return Results.Json(new JsonArray(_documents.Where(d => d.Key.StartsWith(scope) && (since == null || d.Value.Updated > since))
                            .Select(d => (JsonNode)d.Key.Substring(scope.Length)).ToArray()), Data.Json);
                    }
                    if (existing == null)
                    {
                        return Results.NotFound();
                    }
                    context.Response.Headers.ETag = "\"" + existing.ETag + "\"";
                    return Results.Bytes(existing.Content, existing.ContentType);
                }
                var ifMatch = context.Request.Headers.IfMatch.ToString().Trim('"');
                var ifNoneMatch = context.Request.Headers.IfNoneMatch.ToString();
                if ((ifMatch != "" && (existing == null || ifMatch != existing.ETag)) || (ifNoneMatch == "*" && existing != null))
                {
                    return Results.StatusCode(412);
                }
                if (method == "DELETE")
                {
                    // Without an id, this deletes every document in the scope for all three
                    // resources. The xAPI standard allows that only for activity state and needs a
                    // profileId to delete a profile.
                    if (id == "")
                    {
                        foreach (var key in _documents.Keys.Where(k => k.StartsWith(scope)).ToList())
                        {
                            _documents.Remove(key);
                        }
                    }
                    else
                    {
                        _documents.Remove(scope + id);
                    }
                    return Results.NoContent();
                }
            }
            if (id == "")
            {
                return Results.BadRequest($"The {idName} parameter is missing.");
            }
            using var buffer = new MemoryStream();
            await context.Request.Body.CopyToAsync(buffer);
            var content = buffer.ToArray();
            var contentType = context.Request.ContentType ?? "application/octet-stream";
            lock (_lock)
            {
                _documents.TryGetValue(scope + id, out var existing);
                if (method == "POST" && existing != null)
                {
                    if (ParseJson(Encoding.UTF8.GetString(existing.Content)) is not JsonObject old
                        || ParseJson(Encoding.UTF8.GetString(content)) is not JsonObject added)
                    {
                        return Results.BadRequest("Only JSON objects can be merged.");
                    }
                    foreach (var pair in added)
                    {
                        old[pair.Key] = pair.Value?.DeepClone();
                    }
                    content = Encoding.UTF8.GetBytes(old.ToJsonString());
                    contentType = "application/json";
                }
                // PUT replaces an existing activity or agent profile even when neither If-Match
                // nor If-None-Match was sent. The xAPI standard has an LRS answer 409 Conflict in
                // that case.
                _documents[scope + id] = new Document
                {
                    Content = content,
                    ContentType = contentType,
                    ETag = Convert.ToHexString(SHA1.HashData(content)).ToLowerInvariant(),
                    Updated = DateTime.UtcNow,
                };
            }
            return Results.NoContent();
        }

        static string Identifier(JsonObject agent)
        {
            if (agent == null)
            {
                return "";
            }
            foreach (var key in new[] { "mbox", "mbox_sha1sum", "openid" })
            {
                if (Data.Str(agent, key) != null)
                {
                    return key + "=" + Data.Str(agent, key);
                }
            }
            return "account=" + Data.Str(agent["account"], "homePage") + "/" + Data.Str(agent["account"], "name");
        }
    }
}
