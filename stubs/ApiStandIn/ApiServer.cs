// Stand-in for the management API server that commands the agents.
// HttpListener on 127.0.0.1: records every POST body in <data>/requests.jsonl and answers it from
// <data>/responses.json by its kind (a kind key of the body, else the last URL path segment);
// GET /ip answers the caller's address, other GETs serve <data>/files/.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApiStandIn
{
    public class ApiServer : IDisposable
    {
        private static readonly string[] KindKeys = { "Action", "action", "c", "API", "request", "command", "type" };

        private readonly string dataFolder;
        private readonly object fileLock = new object();
        private HttpListener listener;

        public int Port { get; private set; }
        public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }
        public string RequestsFile { get { return Path.Combine(dataFolder, "requests.jsonl"); } }

        public ApiServer(string dataFolder, int port = 0)
        {
            this.dataFolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataFolder));
            Port = port;
        }

        public void Start()
        {
            Directory.CreateDirectory(dataFolder);
            bool pick = Port == 0;
            for (int attempt = 1; listener == null; attempt++)
            {
                Port = pick ? FreePort() : Port;
                HttpListener l = new HttpListener();
                l.Prefixes.Add(Url);
                try
                {
                    l.Start();
                    listener = l;
                }
                catch (HttpListenerException) when (pick && attempt < 10)
                {
                    // the port was taken between the pick and the start: pick again
                }
            }
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener?.Close();
            listener = null;
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>The request's kind: the value of the first kind key present in its body (none: null, and the
        /// server takes the last segment of the URL path).</summary>
        public static string KindOf(JObject body)
        {
            return KindKeys.Where(k => body[k] != null).Select(k => body[k].ToString()).FirstOrDefault();
        }

        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Loop()
        {
            HttpListener l = listener;
            try
            {
                while (true)
                {
                    HttpListenerContext ctx = l.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
                }
            }
            catch
            {
                // the listener was closed
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            try
            {
                HttpListenerRequest req = ctx.Request;
                if (req.HttpMethod == "POST")
                {
                    string body;
                    using (StreamReader reader = new StreamReader(req.InputStream, req.ContentEncoding ?? Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }
                    JToken json = JToken.Parse(body);
                    Record(json.ToString(Formatting.None));
                    string kind = (json is JObject ? KindOf((JObject)json) : null) ?? req.Url.Segments.Last().Trim('/');
                    JToken result = LoadResponses()[kind];
                    JObject answer = new JObject { ["success"] = true, ["result"] = result ?? "" };
                    Send(ctx, 200, Encoding.UTF8.GetBytes(answer.ToString(Formatting.None)), "application/json");
                }
                else if (req.Url.AbsolutePath.Trim('/') == "ip")
                {
                    Send(ctx, 200, Encoding.UTF8.GetBytes(req.RemoteEndPoint.Address.ToString()), "text/plain");
                }
                else
                {
                    string root = Path.Combine(dataFolder, "files") + Path.DirectorySeparatorChar;
                    string file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(req.Url.AbsolutePath).TrimStart('/')));
                    if (file.StartsWith(root, StringComparison.Ordinal) && File.Exists(file))
                    {
                        Send(ctx, 200, File.ReadAllBytes(file), "application/octet-stream");
                    }
                    else
                    {
                        Send(ctx, 404, Encoding.UTF8.GetBytes("not found"), "text/plain");
                    }
                }
            }
            catch
            {
                try
                {
                    ctx.Response.Abort();
                }
                catch
                {
                }
            }
        }

        private void Record(string line)
        {
            lock (fileLock)
            {
                File.AppendAllText(RequestsFile, line + "\n");
            }
        }

        // read fresh each time so tests can change it; @DATA@ in any string = the data folder
        private JObject LoadResponses()
        {
            string path = Path.Combine(dataFolder, "responses.json");
            if (!File.Exists(path))
            {
                return new JObject();
            }
            string escaped = JsonConvert.ToString(dataFolder);
            return JObject.Parse(File.ReadAllText(path).Replace("@DATA@", escaped.Substring(1, escaped.Length - 2)));
        }

        private static void Send(HttpListenerContext ctx, int status, byte[] data, string type)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        // args: data folder [port]; runs until SIGTERM or Ctrl+C (stdin is not read, so it can run in the background)
        public static void Main(string[] args)
        {
            ManualResetEvent done = new ManualResetEvent(false);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => done.Set();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
            using (ApiServer server = new ApiServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 0))
            {
                server.Start();
                Console.WriteLine("listening on " + server.Url);
                done.WaitOne();
            }
        }
    }
}
