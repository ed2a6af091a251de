// Stand-in for the Quanelin platform server and its sign-in service, which can't be had here.
// It serves the contract in ../shared/PLAN.md from the JSON files in data/: the Firebase-shaped
// password sign-in, Microsoft SSO, project search, scenarios, raw models, app component configs
// and scenario events. Not the real service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuanelinPlatform
{
    public sealed class PlatformServer : IDisposable
    {
        private const string AppPath = "/p4d";
        private readonly string _dataDir;
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, JObject> _sessions = new Dictionary<string, JObject>();
        private readonly List<JObject> _events = new List<JObject>();
        private Thread _thread;

        public PlatformServer(string dataDir)
        {
            _dataDir = dataDir;
        }

        public int Port { get; private set; }

        /// <summary>Scenario events received so far, oldest first.</summary>
        public IList<JObject> ReceivedEvents
        {
            get
            {
                lock (_events)
                {
                    return _events.ToList();
                }
            }
        }

        public void Start(int port)
        {
            Port = port;
            _listener.Prefixes.Add("http://*:" + port + "/");
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true, Name = "QuanelinPlatform" };
            _thread.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            try
            {
                if (request.HttpMethod == "POST" && path == "/identitytoolkit.googleapis.com/v1/accounts:signInWithPassword")
                {
                    SignInWithPassword(context);
                }
                else if (request.HttpMethod == "GET" && path == AppPath + "/sso/microsoft")
                {
                    SignInWithMicrosoft(context);
                }
                else
                {
                    JObject user = Authorize(request);
                    if (user == null)
                    {
                        Error(context, 401, "Missing or unknown bearer token.");
                    }
                    else if (request.HttpMethod == "POST" && path == "/api/env/scenario/events")
                    {
                        JObject received = JObject.Parse(ReadBody(request));
                        lock (_events)
                        {
                            _events.Add(received);
                        }
                        Console.WriteLine("Scenario event received: " + received.ToString(Formatting.None));
                        Json(context, 201, new JObject { ["id"] = Guid.NewGuid().ToString("N") });
                    }
                    else if (request.HttpMethod == "POST" && path == AppPath + "/api/projects/search")
                    {
                        SearchProjects(context, user, JObject.Parse(ReadBody(request)));
                    }
                    else if (request.HttpMethod == "GET" && path.StartsWith(AppPath + "/api/projects/") && path.EndsWith("/scenarios"))
                    {
                        string projectId = Uri.UnescapeDataString(path.Substring((AppPath + "/api/projects/").Length).Replace("/scenarios", string.Empty));
                        if (!VisibleProjects(user).Any(p => (string)p["id"] == projectId))
                            Error(context, 404, "Project not found: " + projectId);
                        else
                            Json(context, 200, new JArray(Load("scenarios.json").Where(s => (string)s["projectId"] == projectId)));
                    }
                    else if (request.HttpMethod == "GET" && path.StartsWith(AppPath + "/api/models/"))
                    {
                        string modelId = Uri.UnescapeDataString(path.Substring((AppPath + "/api/models/").Length));
                        string file = Path.Combine(_dataDir, "models", modelId + ".json");
                        if (modelId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !File.Exists(file))
                            Error(context, 404, "Model not found: " + modelId);
                        else
                            Write(context, 200, File.ReadAllText(file));
                    }
                    else if (request.HttpMethod == "GET" && path == AppPath + "/api/app-component-configs")
                    {
                        var query = request.QueryString;
                        Json(context, 200, new JArray(Load("app-component-configs.json").Where(c =>
                            (string)c["appCode"] == query["appCode"] &&
                            (string)c["componentName"] == query["componentName"] &&
                            (string)c["pageName"] == query["pageName"])));
                    }
                    else
                    {
                        Error(context, 404, "No such endpoint: " + request.HttpMethod + " " + path);
                    }
                }
            }
            catch (Exception ex)
            {
                Error(context, 400, ex.Message);
            }
        }

        private void SignInWithPassword(HttpListenerContext context)
        {
            // Only the presence of a key is checked, and any non-blank value is accepted; Firebase
            // rejects a key that does not belong to a project, with this same message.
            if (string.IsNullOrWhiteSpace(context.Request.QueryString["key"]))
            {
                Error(context, 400, "API key not valid. Please pass a valid API key.");
                return;
            }

            // Firebase's answer also carries kind, displayName and registered, which this stub
            // leaves out; it returns only the fields the client reads plus refreshToken and
            // expiresIn.
            JObject body = JObject.Parse(ReadBody(context.Request));
            JObject user = FindUser((string)body["email"]);
            if (user == null)
                Error(context, 400, "EMAIL_NOT_FOUND");
            else if ((string)user["password"] != (string)body["password"])
                Error(context, 400, "INVALID_PASSWORD");
            else
                Json(context, 200, new JObject
                {
                    ["idToken"] = IssueToken(user),
                    ["email"] = user["email"],
                    ["localId"] = user["localId"],
                    ["refreshToken"] = Guid.NewGuid().ToString("N"),
                    ["expiresIn"] = "3600"
                });
        }

        /// <summary>
        /// Plain stand-in for Microsoft's sign-in page: a known login_hint is signed in at once.
        /// </summary>
        private void SignInWithMicrosoft(HttpListenerContext context)
        {
            string redirectUri = context.Request.QueryString["redirect_uri"];
            if (string.IsNullOrWhiteSpace(redirectUri))
            {
                Error(context, 400, "redirect_uri is required.");
                return;
            }

            JObject user = FindUser(context.Request.QueryString["login_hint"]);
            string target = user == null
                ? redirectUri + "?error=access_denied"
                : redirectUri + "?idToken=" + Uri.EscapeDataString(IssueToken(user)) +
                  "&email=" + Uri.EscapeDataString((string)user["email"]) +
                  "&localId=" + Uri.EscapeDataString((string)user["localId"]);
            context.Response.Redirect(target);
            context.Response.Close();
        }

        private void SearchProjects(HttpListenerContext context, JObject user, JObject payload)
        {
            IEnumerable<JObject> projects = VisibleProjects(user);
            foreach (JObject filter in payload["filters"] ?? new JArray())
            {
                string key = (string)filter["key"];
                List<string> values = filter["values"]?.Values<string>().ToList() ?? new List<string>();
                if (values.Count == 0)
                    continue;
                string field = key == "owner" ? "createdBy" : key;
                projects = key == "name"
                    ? projects.Where(p => values.Any(v => ((string)p["name"] ?? string.Empty).IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0))
                    : projects.Where(p => values.Contains((string)p[field], StringComparer.OrdinalIgnoreCase));
            }

            if ((string)payload["sort"] == "updated desc")
                projects = projects.OrderByDescending(p => (DateTimeOffset?)p["updated"]);

            List<JObject> matched = projects.ToList();
            int page = Math.Max(1, (int?)payload["page"] ?? 1);
            int perPage = Math.Max(1, (int?)payload["perPage"] ?? 20);
            Json(context, 200, new JObject
            {
                ["items"] = new JArray(matched.Skip((page - 1) * perPage).Take(perPage)),
                ["total"] = matched.Count
            });
        }

        /// <summary>
        /// A user sees every shared project and the private projects they created.
        /// </summary>
        private IEnumerable<JObject> VisibleProjects(JObject user)
        {
            return Load("projects.json").Where(p =>
                (string)p["type"] == "shared" || (string)p["createdBy"] == (string)user["localId"]);
        }

        private JObject Authorize(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? string.Empty;
            if (!header.StartsWith("Bearer "))
                return null;
            lock (_sessions)
            {
                _sessions.TryGetValue(header.Substring("Bearer ".Length).Trim(), out JObject user);
                return user;
            }
        }

        private string IssueToken(JObject user)
        {
            // Tokens here are random hex strings kept in memory with no expiry, unlike Firebase ID
            // tokens, which are signed JWTs that expire after an hour.
            string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            lock (_sessions)
            {
                _sessions[token] = user;
            }
            return token;
        }

        private JObject FindUser(string email)
        {
            return Load("users.json").FirstOrDefault(u => string.Equals((string)u["email"], (email ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
        }

        private IEnumerable<JObject> Load(string fileName)
        {
            return JArray.Parse(File.ReadAllText(Path.Combine(_dataDir, fileName))).Cast<JObject>();
        }

        private static string ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static void Error(HttpListenerContext context, int status, string message)
        {
            Json(context, status, new JObject { ["error"] = new JObject { ["code"] = status, ["message"] = message } });
        }

        private static void Json(HttpListenerContext context, int status, JToken body)
        {
            Write(context, status, body.ToString(Formatting.None));
        }

        private static void Write(HttpListenerContext context, int status, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
