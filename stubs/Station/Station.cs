// Stand-in for the vendor's side, which cannot be reached here: the NXP monitoring station
// (TCP, port 9050) and its web server (agent API, unknown-code register, dictionary files).
// Usage: Station.exe <httpPort> <latestVersion> <dictionariesFolder> <contactId>=<token> ...
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Stubs
{
    public class Station
    {
        public const int NxpPort = 9050;
        public readonly List<string> Seen = new List<string>();
        readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        readonly string latestVersion, dictionariesFolder, baseUrl;
        readonly TcpListener tcp = new TcpListener(IPAddress.Loopback, NxpPort);
        readonly HttpListener http = new HttpListener();
        readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public Station(int httpPort, string latestVersion, string dictionariesFolder, IDictionary<string, string> objects)
        {
            foreach (var o in objects) tokens[o.Key.PadLeft(8, '0')] = o.Value;
            this.latestVersion = latestVersion;
            this.dictionariesFolder = dictionariesFolder;
            baseUrl = string.Format("http://127.0.0.1:{0}/", httpPort);
            http.Prefixes.Add(baseUrl);
        }

        static void Main(string[] args)
        {
            var objects = new Dictionary<string, string>();
            for (int i = 3; i < args.Length; i++) { var kv = args[i].Split(new[] { '=' }, 2); objects[kv[0]] = kv[1]; }
            new Station(int.Parse(args[0]), args[1], args[2], objects).Start();
            Console.WriteLine("Station: NXP on 127.0.0.1:{0}, web server on 127.0.0.1:{1}", NxpPort, args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            tcp.Start();
            http.Start();
            new Thread(() => { while (true) { var c = tcp.AcceptTcpClient(); ThreadPool.QueueUserWorkItem(s => { try { ServeNxp(c); } catch (IOException) { } }); } }) { IsBackground = true }.Start();
            new Thread(() => { while (true) { var c = http.GetContext(); ThreadPool.QueueUserWorkItem(s => { try { ServeHttp(c); } catch (Exception) { c.Response.Abort(); } }); } }) { IsBackground = true }.Start();
        }

        void Record(string line)
        {
            lock (Seen) Seen.Add(line);
            Console.WriteLine(line);
        }

        void ServeNxp(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var frame = new MemoryStream();
                int b;
                while ((b = stream.ReadByte()) != -1 && b != 0x03) frame.WriteByte((byte)b);
                byte[] answer = Encoding.UTF8.GetBytes("\x02" + Check(frame.ToArray(), b == 0x03) + "\x03");
                stream.Write(answer, 0, answer.Length);
            }
        }

        string Check(byte[] frame, bool closed)
        {
            string text = Encoding.UTF8.GetString(frame);
            int first = text.IndexOf('|'), last = text.LastIndexOf('|');
            string[] header = first > 0 ? text.Substring(1, first - 1).Split(';') : new string[0];
            long ts;
            if (!closed || frame.Length == 0 || frame[0] != 0x02 || last <= first || header.Length != 5 || !long.TryParse(header[3], out ts))
                return "NAK;BAD_FRAME";
            string token;
            if (!tokens.TryGetValue(header[0], out token)) return "NAK;UNKNOWN_ID";
            string signed = text.Substring(1, last - 1);
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(token)))
            {
                string hash = BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(signed))).Replace("-", "").ToLower();
                if (hash != text.Substring(last + 1)) return "NAK;BAD_SIGNATURE";
            }
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            if (Math.Abs(now - ts) > 300) return "ACK;ERR_TS";
            Record(string.Format("PACKET {0} {1} {2} {3}", header[0], header[1], header[4], text.Substring(first + 1, last - first - 1)));
            return "ACK;OK";
        }

        void ServeHttp(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath, answer = null;
            int status = 200;
            if (ctx.Request.HttpMethod == "POST")
            {
                string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                var req = json.Deserialize<Dictionary<string, object>>(body);
                string action = req.ContainsKey("action") ? req["action"] as string : "";
                if (path == "/agent_api.php" && action == "check_update")
                {
                    string token = req.ContainsKey("token") ? req["token"] as string : "";
                    if (!tokens.ContainsValue(token)) answer = json.Serialize(new { success = false, error = "unknown token" });
                    else
                    {
                        Version sent;
                        bool newer = !Version.TryParse(req.ContainsKey("version") ? req["version"] as string : "", out sent) || sent < new Version(latestVersion);
                        Record(string.Format("UPDATE {0} {1} {2}", token, sent, newer));
                        answer = json.Serialize(new { success = true, update_available = newer, download_url = baseUrl + "ElreVo_" + latestVersion + ".exe" });
                    }
                }
                else if (path == "/agent_register_code.php" && action == "register_unknown")
                {
                    Record(string.Format("UNKNOWN {0} {1} {2}", req["system"], req["code"], req["desc"]));
                    answer = json.Serialize(new { success = true });
                }
            }
            else if (path.StartsWith("/dictionaries/"))
            {
                string file = Path.Combine(dictionariesFolder, Path.GetFileName(path));
                if (File.Exists(file)) answer = File.ReadAllText(file, Encoding.UTF8);
            }
            if (answer == null) { status = 404; answer = "not found"; }
            byte[] data = Encoding.UTF8.GetBytes(answer);
            ctx.Response.StatusCode = status;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }
    }
}
