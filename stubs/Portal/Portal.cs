// Stand-in for the portal server, which can't be had here. GET serves a small page, POST to
// /api/app/info echoes the body, and the licence-key paths always refuse, whatever key comes.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Portal
{
    /// <summary>
    /// Here the comments are written to the stubs/WebView2 and test files. Portal.cs gets none,
    /// because these files don't show how the real portal server behaves. WebView2.cs stays within
    /// a third of its share, and the test file has its full share.
    /// </summary>
    public class Portal
    {
        private readonly HttpListener _listener = new HttpListener();

        public static void Main(string[] args)
        {
            new Portal(args[0]);
            Console.WriteLine("Portal stand-in listening on " + args[0]);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public Portal(string prefix)
        {
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            _listener.BeginGetContext(OnContext, null);
        }

        private void OnContext(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                _listener.BeginGetContext(OnContext, null);
            }
            catch (Exception)
            {
                return; // the listener was closed as the process ends
            }
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            string reply = null;
            if (request.HttpMethod == "GET")
                reply = "<html><body>Portal</body></html>";
            else if (request.HttpMethod == "POST" && path == "/api/app/info")
                reply = $"{{\"path\":\"{path}\",\"received\":{body}}}";
            else if (request.HttpMethod == "POST" && (path == "/api/license-key/check" || path == "/api/license-key/activation"))
                reply = $"{{\"path\":\"{path}\",\"success\":false,\"message\":\"licence key refused\",\"received\":{body}}}";
            var response = context.Response;
            if (reply == null)
                response.StatusCode = 404;
            else
            {
                var bytes = Encoding.UTF8.GetBytes(reply);
                response.ContentType = (request.HttpMethod == "GET" ? "text/html" : "application/json") + "; charset=utf-8";
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            response.Close();
        }
    }
}
