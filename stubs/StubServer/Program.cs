// Stand-in for the outside servers the programs talk to, which cannot be reached from this machine:
// the analytics collector (POST /collect). It listens on 127.0.0.1 only and answers from what it
// is sent. Start: mono StubServer.exe <port> <hits file>
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace StubServer
{
    public class Server
    {
        private readonly HttpListener m_Listener = new HttpListener();
        private readonly string m_HitsFile;
        private readonly object m_Lock = new object();

        public Server(int port, string hitsFile)
        {
            m_HitsFile = hitsFile;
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
            context.Response.StatusCode = 404;
        }

        /// <summary>One line per hit: the posted form fields as key=value, tab-separated, in the order sent.</summary>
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
                Console.Error.WriteLine("usage: StubServer.exe <port> <hits file>");
                Environment.Exit(2);
            }
            Server server = new Server(int.Parse(args[0]), args[1]);
            server.Start();
            Console.WriteLine("listening on 127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
