/*
 * Stand-in for the helpdesk server and the supporter's side, not the real server. Listens on
 * 127.0.0.1:<port>; all calls take form fields (body or query):
 *   POST /register id pin consent port   POST /unregister id
 *   POST /connect id pin name  -> "yes" / "no"; 403 on an unknown ID or a wrong PIN
 *   POST /chat id text         GET /messages?id=  (the customer's lines since the last call)
 *   POST /end id               GET /update, GET /download  (from the optional arguments)
 * Usage: mono HelpdeskServer.exe <port> [<version> <build> <file>]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Web;
using HelpdeskClient;

namespace HelpdeskServer
{
    /// <summary>
    /// Each HTTP request runs on its own task and looks up its customer by the id field, while
    /// /register stores the PIN and the reply endpoint, made of the caller's IP address and the
    /// posted port. /connect derives the client's key from the id and that PIN, and opens a new UDP
    /// socket per session, closing any earlier one. It then sends CONNECT and takes the first
    /// decrypted reply that isn't a chat line as the answer. Chat lines are queued until /messages
    /// collects them.
    /// </summary>
    internal static class Program
    {
        private class Customer
        {
            public string Pin;
            public IPEndPoint Endpoint;
            public bool Consent;
            public UdpClient Session;
            public byte[] Key;
            public TaskCompletionSource<string> Answer;
            public readonly List<string> Chat = new List<string>();
        }

        private static readonly Dictionary<string, Customer> Customers = new Dictionary<string, Customer>();
        private static string[] _args;
        private static string _prefix;

        private static void Main(string[] args)
        {
            _args = args;
            _prefix = $"http://127.0.0.1:{args[0]}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(_prefix);
            listener.Start();
            Console.WriteLine("HelpdeskServer listening on " + _prefix);
            while (true)
            {
                var context = listener.GetContext();
                Task.Run(() => HandleAsync(context));
            }
        }

        private static async Task HandleAsync(HttpListenerContext context)
        {
            var request = context.Request;
            var f = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd() + "&" + request.Url.Query.TrimStart('?'));
            string id = f["id"] ?? "";
            Customer c;
            lock (Customers) Customers.TryGetValue(id, out c);
            int status = 200;
            string reply = "ok";
            byte[] body = null;
            string path = request.Url.AbsolutePath;
            try
            {
                if (path == "/register")
                {
                    lock (Customers)
                    {
                        if (c == null) Customers[id] = c = new Customer();
                        c.Pin = f["pin"];
                        c.Consent = f["consent"] == "1";
                        c.Endpoint = new IPEndPoint(request.RemoteEndPoint.Address, int.Parse(f["port"]));
                    }
                }
                else if (path == "/unregister")
                {
                    lock (Customers) Customers.Remove(id);
                }
                else if (path == "/connect")
                {
                    if (c == null || c.Pin != f["pin"]) { status = 403; reply = "refused"; }
                    else reply = await ConnectAsync(id, c, f["name"]) ? "yes" : "no";
                }
                else if (path == "/update") reply = $"{_args[1]}\n{_args[2]}\n{_prefix}download";
                else if (path == "/download") body = File.ReadAllBytes(_args[3]);
                else if (c?.Session == null) { status = 404; reply = "no session"; }
                else if (path == "/chat") Send(c, "CHAT|" + f["text"]);
                else if (path == "/messages")
                {
                    lock (c.Chat) { reply = string.Join("\n", c.Chat); c.Chat.Clear(); }
                }
                else if (path == "/end")
                {
                    Send(c, "END");
                    c.Session.Close();
                    c.Session = null;
                }
                else { status = 404; reply = "unknown"; }
            }
            catch (Exception ex)
            {
                status = 500;
                reply = ex.Message;
            }
            body = body ?? System.Text.Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Opens the supporter's UDP session and waits up to two minutes for the customer's answer.
        /// </summary>
        private static async Task<bool> ConnectAsync(string id, Customer c, string name)
        {
            c.Session?.Close();
            c.Key = HelpdeskCore.DeriveKey(id, c.Pin);
            c.Answer = new TaskCompletionSource<string>();
            c.Session = new UdpClient(0);
            _ = ListenAsync(c, c.Session);
            Send(c, "CONNECT|" + name);
            await Task.WhenAny(c.Answer.Task, Task.Delay(120000));
            return c.Answer.Task.IsCompleted && c.Answer.Task.Result == "ACCEPT";
        }

        private static async Task ListenAsync(Customer c, UdpClient session)
        {
            try
            {
                while (true)
                {
                    string message = HelpdeskCore.Open(c.Key, (await session.ReceiveAsync()).Buffer);
                    if (message == null) continue;
                    if (message.StartsWith("CHAT|")) lock (c.Chat) c.Chat.Add(message.Substring(5));
                    else c.Answer.TrySetResult(message);
                }
            }
            catch (Exception) { }
        }

        private static void Send(Customer c, string message)
        {
            byte[] data = HelpdeskCore.Seal(c.Key, message);
            c.Session.Send(data, data.Length, c.Endpoint);
        }
    }
}
