// Stand-in for the outside servers the programs talk to, which cannot be reached from this machine:
// the analytics collector (POST /collect), the feedback site (POST /api/v1/tickets.json) and the
// upgrade server (GET of the files a run puts in a folder, under the paths the service requests:
// PCLink.xml, androidconfig.txt, the installer archive). It listens on 127.0.0.1 only and answers
// from what it is sent. Start: mono StubServer.exe <port> <record file> [<upgrade folder>]
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    public class Server
    {
        private readonly HttpListener m_Listener = new HttpListener();
        private readonly string m_HitsFile;
        private readonly string m_UpgradeFolder;
        private readonly object m_Lock = new object();
        private int m_Tickets = 0;

        public Server(int port, string hitsFile, string upgradeFolder = null)
        {
            m_HitsFile = hitsFile;
            m_UpgradeFolder = upgradeFolder;
            m_Listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            m_Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            m_Listener.Close();
        }

        private void Serve()
        {
            while (m_Listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = m_Listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/collect")
            {
                RecordHit(HttpUtility.ParseQueryString(body));
                context.Response.StatusCode = 200;
                return;
            }
            if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/api/v1/tickets.json")
            {
                PostTicket(request, JObject.Parse(body), context.Response);
                return;
            }
            string file = m_UpgradeFolder == null ? null : Path.Combine(m_UpgradeFolder, Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/'));
            if (request.HttpMethod == "GET" && File.Exists(file))
            {
                byte[] data = File.ReadAllBytes(file);
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, data.Length);
                return;
            }
            context.Response.StatusCode = 404;
        }

        /// <summary>
        /// Records the ticket (one line, the JSON as sent) and answers 201 with the ticket created
        /// from it: id, subject, contact, message, attachments (name, type, decoded size) and custom
        /// fields. An unsigned post (no OAuth header) gets 401, one without e-mail or subject 422;
        /// both answer with "errors" and no "ticket".
        /// </summary>
        private void PostTicket(HttpListenerRequest request, JObject post, HttpListenerResponse response)
        {
            JObject ticket = post["ticket"] as JObject;
            JObject reply;
            if (!(request.Headers["Authorization"] ?? "").StartsWith("OAuth "))
            {
                response.StatusCode = 401;
                reply = new JObject { ["errors"] = new JObject { ["message"] = "the request is not signed" } };
            }
            else if (string.IsNullOrEmpty((string)post["email"]) || ticket == null || string.IsNullOrEmpty((string)ticket["subject"]))
            {
                response.StatusCode = 422;
                reply = new JObject { ["errors"] = new JObject { ["message"] = "email and subject are required" } };
            }
            else
            {
                int id;
                lock (m_Lock)
                {
                    File.AppendAllText(m_HitsFile, post.ToString(Formatting.None) + Environment.NewLine);
                    id = ++m_Tickets;
                }
                JArray attachments = new JArray(((ticket["attachments_attributes"] as JArray) ?? new JArray()).Select(a => new JObject
                {
                    ["name"] = a["name"],
                    ["content_type"] = a["content_type"],
                    ["size"] = (string)a["content"] != null ? Convert.FromBase64String((string)a["content"]).Length : 0,
                }));
                response.StatusCode = 201;
                reply = new JObject { ["ticket"] = new JObject
                {
                    ["id"] = id,
                    ["state"] = "open",
                    ["subject"] = ticket["subject"],
                    ["contact"] = new JObject { ["email"] = post["email"] },
                    ["messages"] = new JArray(new JObject { ["body"] = ticket["message_html"], ["attachments"] = attachments }),
                    ["custom_fields"] = ticket["custom_field_values"],
                } };
            }
            byte[] data = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
            response.ContentType = "application/json";
            response.OutputStream.Write(data, 0, data.Length);
        }

        /// <summary>One line per hit in the record file: the posted form fields as key=value, tab-separated, in the order sent.</summary>
        private void RecordHit(NameValueCollection form)
        {
            if (form["t"] == null || form["tid"] == null)
            {
                throw new InvalidDataException("not an analytics hit");
            }
            string line = string.Join("\t", form.AllKeys.Select(k => k + "=" + form[k]));
            lock (m_Lock)
            {
                File.AppendAllText(m_HitsFile, line + Environment.NewLine);
            }
        }

        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: StubServer.exe <port> <record file> [<upgrade folder>]");
                Environment.Exit(2);
            }
            Server server = new Server(int.Parse(args[0]), args[1], args.Length > 2 ? args[2] : null);
            server.Start();
            Console.WriteLine("listening on 127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
