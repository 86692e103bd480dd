/*
 * Stand-in for the panel and the provider servers that LANLETRA talks to, for tests and tries on
 * this machine: a console program serving 127.0.0.1 on the port given. GET /panel gives the server
 * list (this stub itself) in the panel's envelope; GET /player_api.php checks the user and password
 * and answers the provider actions from data.json beside the program. Streams are not served.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace LanleTra.Stubs
{
    public sealed class StubPanel : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        readonly Dictionary<string, object> data;
        public readonly string Prefix;
        public string PanelUrl { get { return Prefix + "panel"; } }

        public StubPanel(int port, string dataFile)
        {
            data = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(dataFile, Encoding.UTF8));
            Prefix = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port)) { Console.Error.WriteLine("usage: StubPanel.exe PORT"); return 2; }
            using (var panel = new StubPanel(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json")))
            {
                Console.WriteLine("Panel: " + panel.PanelUrl);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        void Answer(HttpListenerContext context)
        {
            int status = 200; string body;
            string raw = context.Request.RawUrl, path = raw.Split('?')[0];
            var query = HttpUtility.ParseQueryString(raw.Contains("?") ? raw.Substring(raw.IndexOf('?') + 1) : "", Encoding.UTF8);
            if (path == "/panel")
            {
                var servers = Rows(data["servers"]).Select(x => new Dictionary<string, object> { { "id", x["id"] }, { "name", x["name"] }, { "url", Prefix + "player_api.php" } });
                string text = Convert.ToBase64String(Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object> { { "servers", servers.ToArray() } })));
                string noise = Guid.NewGuid().ToString("N");
                body = text.Insert(5, noise.Substring(0, 3)) + noise.Substring(3, 2);
            }
            else if (path == "/player_api.php") body = json.Serialize(Provider(query));
            else { status = 404; body = "not found"; }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (HttpListenerException) { }
        }

        object Provider(System.Collections.Specialized.NameValueCollection query)
        {
            var account = Rows(data["accounts"]).FirstOrDefault(x => (string)x["username"] == query["username"] && (string)x["password"] == query["password"]);
            if (account == null) return new Dictionary<string, object> { { "user_info", new Dictionary<string, object> { { "auth", 0 } } } };
            string action = query["action"] ?? "";
            if (action == "")
                return new Dictionary<string, object> { { "user_info", new Dictionary<string, object> { { "username", account["username"] }, { "auth", 1 }, { "status", account["status"] }, { "exp_date", account["exp_date"] } } } };
            string[] parts = action.Split('_');
            if (parts.Length == 3 && parts[0] == "get" && parts[2] == "categories" && data.ContainsKey(parts[1])) return Section(parts[1])["categories"];
            string kind = action == "get_live_streams" ? "live" : action == "get_vod_streams" ? "vod" : action == "get_series" ? "series" : null;
            if (kind != null) return Rows(Section(kind)["streams"]).Where(x => query["category_id"] == null || (string)x["category_id"] == query["category_id"]).ToArray();
            if (action == "get_series_info") return Find("series_info", query["series_id"]);
            if (action == "get_vod_info") return Find("vod_info", query["vod_id"]);
            if (action == "get_short_epg")
            {
                // Start and length are kept in minutes from now, so the guide always has a current entry.
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var listings = Rows(Find("epg", query["stream_id"])).Select(x => new Dictionary<string, object> {
                    { "title", Convert.ToBase64String(Encoding.UTF8.GetBytes((string)x["title"])) },
                    { "description", Convert.ToBase64String(Encoding.UTF8.GetBytes((string)x["description"])) },
                    { "start_timestamp", (now + Convert.ToInt64(x["start"]) * 60).ToString() },
                    { "stop_timestamp", (now + (Convert.ToInt64(x["start"]) + Convert.ToInt64(x["minutes"])) * 60).ToString() } });
                return new Dictionary<string, object> { { "epg_listings", listings.ToArray() } };
            }
            return new object[0];
        }

        Dictionary<string, object> Section(string kind) { return (Dictionary<string, object>)data[kind]; }

        object Find(string table, string id)
        {
            object value;
            return ((Dictionary<string, object>)data[table]).TryGetValue(id ?? "", out value) ? value : new object[0];
        }

        static IEnumerable<Dictionary<string, object>> Rows(object value) { return ((object[])value).Cast<Dictionary<string, object>>(); }

        public void Dispose() { listener.Close(); }
    }
}
