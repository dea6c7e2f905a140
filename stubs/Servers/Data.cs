// Stand-in servers' data: reads the data folder once (users, projects, notifications, shared links,
// QR codes, releases, LRS credentials) and keeps what the clients change (sign-ins, registrations,
// rooms, comments, sent mail) in memory. The data folder itself is never written.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Servers
{
    public class UserRecord
    {
        public string Id { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public bool EmailConfirmed { get; set; }
        public bool IsGuest { get; set; }
        public bool DeletionRequested { get; set; }
        public string ConfirmationCode { get; set; }
        public JsonObject Profile { get; set; } = new JsonObject();
    }

    public class Session
    {
        public string Id;
        public string UserId;
        public string AccessToken;
        public string RefreshToken;
        public bool Revoked;
    }

    public class RoomRecord
    {
        public string Id;
        public string Name;
        public string StartingLesson;
        public string ProjectId;
        public string ProjectName;
        public string CreatorId;
        public string PresenterId;
        public string VoipPassword;
        public DateTime CreationDate;
        public List<string> Users = new List<string>();
    }

    public class NotificationRecord
    {
        public string Id { get; set; }
        public int Type { get; set; }
        public string UserId { get; set; }
        public string SenderId { get; set; }
        public string CreationDate { get; set; }
        public string SubjectId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string StartUtc { get; set; }
        public string EndUtc { get; set; }
    }

    public class QrSession
    {
        public string Id;
        public string UserId;
        public Session Session;
    }

    public class Data
    {
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        readonly object _lock = new object();

        public string Folder { get; }
        public JsonObject Info { get; }
        public JsonObject Features { get; }
        public JsonArray ProfileFields { get; }
        public JsonArray Releases { get; }
        public JsonArray Projects { get; }
        public JsonArray SharedLinks { get; }
        public JsonObject Lrs { get; }
        public List<UserRecord> Users { get; }
        public List<NotificationRecord> Notifications { get; }
        public Dictionary<string, string> QrCodes { get; }
        public HashSet<string> TestRooms { get; }

        public readonly ConcurrentDictionary<string, Session> SessionsByAccess = new ConcurrentDictionary<string, Session>();
        public readonly ConcurrentDictionary<string, Session> SessionsByRefresh = new ConcurrentDictionary<string, Session>();
        public readonly ConcurrentDictionary<string, QrSession> QrSessions = new ConcurrentDictionary<string, QrSession>();
        public readonly ConcurrentDictionary<string, RoomRecord> Rooms = new ConcurrentDictionary<string, RoomRecord>();
        public readonly ConcurrentDictionary<string, bool> ReadNotifications = new ConcurrentDictionary<string, bool>();
        public readonly ConcurrentDictionary<string, JsonObject> Publishes = new ConcurrentDictionary<string, JsonObject>();
        public readonly ConcurrentDictionary<string, List<JsonObject>> Comments = new ConcurrentDictionary<string, List<JsonObject>>();
        public readonly ConcurrentDictionary<string, byte[]> UploadedFiles = new ConcurrentDictionary<string, byte[]>();
        public readonly ConcurrentDictionary<string, List<string>> Mail = new ConcurrentDictionary<string, List<string>>();

        public Data(string folder)
        {
            Folder = Path.GetFullPath(folder);
            Info = Read<JsonObject>("info.json") ?? new JsonObject();
            Features = Read<JsonObject>("features.json") ?? new JsonObject { ["items"] = new JsonArray() };
            ProfileFields = Read<JsonArray>("profilefields.json") ?? new JsonArray();
            Releases = Read<JsonArray>("releases.json") ?? new JsonArray();
            Projects = Read<JsonArray>("projects.json") ?? new JsonArray();
            SharedLinks = Read<JsonArray>("sharedlinks.json") ?? new JsonArray();
            Lrs = Read<JsonObject>("lrs.json") ?? new JsonObject();
            Users = Read<List<UserRecord>>("users.json") ?? new List<UserRecord>();
            Notifications = Read<List<NotificationRecord>>("notifications.json") ?? new List<NotificationRecord>();
            QrCodes = Read<Dictionary<string, string>>("qrcodes.json") ?? new Dictionary<string, string>();
            TestRooms = Read<HashSet<string>>("testrooms.json") ?? new HashSet<string>();

            foreach (var project in Projects.OfType<JsonObject>())
            {
                if (project["publish"] is JsonObject publish)
                {
                    publish["projectId"] = Str(project, "id");
                    Publishes[Str(publish, "id")] = publish;
                }
            }
        }

        T Read<T>(string name) where T : class
        {
            var path = Path.Combine(Folder, name);
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : null;
        }

        public static string Str(JsonNode node, string key)
        {
            return node?[key]?.ToString();
        }

        public static string NewId()
        {
            return Guid.NewGuid().ToString();
        }

        public static string NewToken()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        }

        public UserRecord FindUser(string idOrName)
        {
            lock (_lock)
            {
                return Users.FirstOrDefault(u => u.Id == idOrName
                    || string.Equals(u.Username, idOrName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(u.Email, idOrName, StringComparison.OrdinalIgnoreCase));
            }
        }

        public void AddUser(UserRecord user)
        {
            lock (_lock)
            {
                Users.Add(user);
            }
        }

        public Session OpenSession(UserRecord user, string sessionId = null)
        {
            var session = new Session
            {
                Id = sessionId ?? NewId(),
                UserId = user.Id,
                AccessToken = NewToken(),
                RefreshToken = NewToken(),
            };
            SessionsByAccess[session.AccessToken] = session;
            SessionsByRefresh[session.RefreshToken] = session;
            return session;
        }

        public Session SessionOf(string accessToken)
        {
            if (accessToken != null && SessionsByAccess.TryGetValue(accessToken, out var session) && !session.Revoked)
            {
                return session;
            }
            return null;
        }

        public JsonObject FindProject(string id)
        {
            return Projects.OfType<JsonObject>().FirstOrDefault(p => Str(p, "id") == id);
        }

        public IEnumerable<JsonObject> ProjectsOf(UserRecord user)
        {
            return Projects.OfType<JsonObject>().Where(p => CanSee(p, user));
        }

        public bool CanSee(JsonObject project, UserRecord user)
        {
            var members = project["members"] as JsonArray;
            return members == null || members.Any(m => m?.ToString() == user.Username || m?.ToString() == user.Id);
        }

        public JsonObject FindSharedLink(string code)
        {
            return SharedLinks.OfType<JsonObject>().FirstOrDefault(l => Str(l, "code") == code);
        }

        // The folder that holds a project's files: data/projects/<id>/files.
        public string ProjectFolder(string projectId)
        {
            return Path.Combine(Folder, "projects", projectId ?? "");
        }

        // A path under the project's folder, or null when the request leaves it.
        public string ProjectFile(string projectId, string relative)
        {
            var root = Path.GetFullPath(Path.Combine(ProjectFolder(projectId), "files"));
            var full = Path.GetFullPath(Path.Combine(root, relative ?? ""));
            return full.StartsWith(root + Path.DirectorySeparatorChar) ? full : null;
        }

        public void SendMail(string to, string text)
        {
            Mail.GetOrAdd(to.ToLowerInvariant(), _ => new List<string>()).Add(text);
            Console.WriteLine($"[mail to {to}] {text}");
        }
    }
}
