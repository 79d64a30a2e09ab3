// Stand-in for the client's master server at http://localhost:3000, which this project does not
// have. It serves only what the client calls: POST /api/ac/handshake, /api/ac/heartbeat and
// /api/ac/report. Any other path gets 404.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace VellaTec.Stubs
{
    public class MasterServer
    {
        // Session token -> hwid it was issued to.
        public readonly ConcurrentDictionary<string, string> Sessions = new ConcurrentDictionary<string, string>();
        // Username -> latest heartbeat body.
        public readonly ConcurrentDictionary<string, Dictionary<string, object>> Heartbeats = new ConcurrentDictionary<string, Dictionary<string, object>>();
        public readonly ConcurrentQueue<Dictionary<string, object>> Reports = new ConcurrentQueue<Dictionary<string, object>>();

        private readonly HttpListener listener = new HttpListener();
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();

        public static void Main(string[] args)
        {
            MasterServer server = new MasterServer();
            server.listener.Start();
            Console.WriteLine("Master server stand-in listening on http://localhost:3000/");
            server.Serve();
        }

        public MasterServer()
        {
            listener.Prefixes.Add("http://localhost:3000/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                using (HttpListenerResponse response = context.Response)
                {
                    string body;
                    using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }
                    string reply = Handle(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath, body);
                    response.StatusCode = reply == null ? 404 : 200;
                    response.ContentType = "application/json";
                    byte[] bytes = Encoding.UTF8.GetBytes(reply ?? "{\"error\":\"not found\"}");
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
            }
        }

        private string Handle(string route, string body)
        {
            if (route != "POST /api/ac/handshake" && route != "POST /api/ac/heartbeat" && route != "POST /api/ac/report")
            {
                Console.WriteLine("404: {0}", route);
                return null;
            }
            Dictionary<string, object> request = serializer.Deserialize<Dictionary<string, object>>(body);
            if (route == "POST /api/ac/handshake")
            {
                string token = "SESS_" + Guid.NewGuid().ToString("N");
                Sessions[token] = request["hwid"] as string;
                Console.WriteLine("handshake: {0} ({1}, {2}) -> session {3}", request["username"], request["hwid"], request["osVersion"], token);
                return serializer.Serialize(new Dictionary<string, object> { { "success", true }, { "sessionToken", token } });
            }
            if (route == "POST /api/ac/heartbeat")
            {
                string token = request["sessionToken"] as string ?? "";
                Heartbeats[request["username"] as string ?? ""] = request;
                Console.WriteLine("heartbeat: {0} ({1}) session {2} ({3}), game running {4}, pid {5}", request["username"], request["hwid"], token,
                    Sessions.ContainsKey(token) ? "known" : "unknown", request["isGameRunning"], request["gamePid"]);
            }
            else
            {
                Reports.Enqueue(request);
                Console.WriteLine("report: {0} ({1}) {2}: {3}, auto-ban {4}", request["username"], request["hwid"], request["detectionType"], request["details"], request["autoBan"]);
            }
            return "{\"success\":true}";
        }
    }
}
