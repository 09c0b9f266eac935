// Stands in for the RenbeRo licence server (the one LicenseClient posts to: /api/enroll, /api/challenge,
// /api/lease), written for this project. It grants nothing: every request, whatever its path or body,
// is answered 403 Forbidden with a JSON refusal, which the client reads as the server refusing.
//   LicenseServer.exe [port]    listens on http://127.0.0.1:port/ (default 8765) until stopped (Ctrl+C)
using System;
using System.IO;
using System.Net;
using System.Text;

namespace LicenseServer
{
    public static class Program
    {
        public const int DefaultPort = 8765;

        static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : DefaultPort;
            Start(port);
            Console.WriteLine("Licence server stand-in on http://127.0.0.1:" + port + "/ refuses every request. Ctrl+C stops it.");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            return 0;
        }

        /// <summary>Starts listening on 127.0.0.1:port and answers every request with a refusal until the listener is closed.</summary>
        public static HttpListener Start(int port)
        {
            var server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            server.BeginGetContext(Refuse, server);
            return server;
        }

        static void Refuse(IAsyncResult ar)
        {
            var server = (HttpListener)ar.AsyncState;
            HttpListenerContext c;
            try { c = server.EndGetContext(ar); server.BeginGetContext(Refuse, server); }
            catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException) { return; }
            using (var reader = new StreamReader(c.Request.InputStream)) reader.ReadToEnd();
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath + " -> 403");
            byte[] body = Encoding.UTF8.GetBytes("{\"status\":\"refused\",\"message\":\"Lisans verilmedi.\"}");
            c.Response.StatusCode = 403; c.Response.ContentType = "application/json"; c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length); c.Response.Close();
        }
    }
}
