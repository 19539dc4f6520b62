/*
 * Runs a hidden WebView2 window that acts as a named-pipe server, letting another process have
 * JSON bodies posted from inside the portal page. The constructor picks the pipe name, and Load
 * starts the pipe thread once WebView2 is ready. StartServer reads text lines: "OK" is echoed,
 * "EXIT" closes the app, and the prefixes "1:", "3:" and "4:" send the rest of the line to one of
 * three portal endpoints, replying "OK:" plus the response or "FAIL:" plus an error. Each request
 * goes through PostApiWithRedirectAsync, which loads the portal if needed, injects a fetch script
 * and waits for a web message tagged with a per-request id. FileLogWriter appends timestamped
 * lines to a log file per month.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Configuration;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObdeNix.Browser.UI
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Read once from app config; it is both the page that gets loaded and the base that the
        /// three API paths are appended to.
        /// </summary>
        private static readonly string PortalUrl = ConfigurationManager.AppSettings["PortalUrl"];

        public Form1(string[] args)
        {
            // Only the first argument is used; with none, the default pipe name from MyArgs
            // applies.
            if (args.Length != 0)
            {
                _myArgs.PipeName = args[0];
            }

            InitializeComponent();
            Load += Form1_Load;
        }

        private async void Form1_Load(object sender, EventArgs e)
        {
            // The pipe thread starts only after CoreWebView2 exists, so requests can use
            // webView21.CoreWebView2 at once; as a background thread it does not keep the process
            // alive.
            await webView21.EnsureCoreWebView2Async();
            var serverThread = new Thread(() => StartServer(_myArgs.PipeName))
            {
                IsBackground = true
            };
            serverThread.Start();

        }

        private void StartServer(string pipeName)
        {
            FileLogWriter.Instance.WriteLog($"StartServer: {pipeName}");

            try
            {
                using (var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut))
                {
                    // Blocks the pipe thread until one client connects; only that single client is
                    // served before the app exits.
                    server.WaitForConnection();
                    try
                    {
                        using (var reader = new StreamReader(server))
                        using (var writer = new StreamWriter(server))
                        {
                            while (true)
                            {
                                var input = reader.ReadLine();
                                // ReadLine returns null once the client closes its end; leaving
                                // the loop ends the session and the finally block exits the app.
                                if (input == null) break;

                                if (input == "OK")
                                {
                                    writer.WriteLine("OK");
                                    writer.Flush();
                                    continue;
                                }

                                if (input == "EXIT")
                                {
                                    ExitApp();
                                    continue;
                                }


                                // A line shorter than two characters becomes its own prefix and
                                // matches no case; unmatched prefixes get no reply at all.
                                string prefix = input.Length < 2 ? input : input.Substring(0, 2);

                                switch (prefix)
                                {
                                    case "1:":
                                        try
                                        {
                                            // .Result blocks the pipe thread until the post
                                            // finishes, and failures arrive wrapped in an
                                            // AggregateException, hence the InnerException
                                            // preference below. Example: "1:{\"a\":1}" posts
                                            // {"a":1} to PortalUrl + "/api/app/info".
                                            string result = PostApiWithRedirectAsync(PortalUrl, PortalUrl + "/api/app/info", input.Substring(2)).Result;
                                            writer.WriteLine("OK:" + result);
                                            writer.Flush();
                                        }
                                        catch (Exception ex)
                                        {
                                            writer.WriteLine("FAIL:" + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                                            writer.Flush();
                                        }
                                        break;
                                    case "3:":
                                        try
                                        {
                                            string result = PostApiWithRedirectAsync(PortalUrl, PortalUrl + "/api/license-key/check", input.Substring(2)).Result;
                                            writer.WriteLine("OK:" + result);
                                            writer.Flush();
                                        }
                                        catch (Exception ex)
                                        {
                                            writer.WriteLine("FAIL:" + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                                            writer.Flush();
                                        }
                                        break;

                                    case "4:":
                                        try
                                        {
                                            string result = PostApiWithRedirectAsync(PortalUrl, PortalUrl + "/api/license-key/activation", input.Substring(2)).Result;
                                            writer.WriteLine("OK:" + result);
                                            writer.Flush();
                                        }
                                        catch (Exception ex)
                                        {
                                            writer.WriteLine("FAIL:" + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                                            writer.Flush();
                                        }
                                        break;
                                }
                            }
                        }


                    }
                    catch (IOException ioEx)
                    {
                        Console.WriteLine($"IOException: {ioEx.Message}");
                        // A broken pipe while reading or writing lands here and then falls through
                        // to the outer finally.
                        FileLogWriter.Instance.WriteLog($"IOException - {pipeName}: {ioEx.Message}");

                    }
                }
            }
            catch (Exception ex)
            {
                FileLogWriter.Instance.WriteLog($"Exception - {pipeName}: {ex.Message}");
            }
            finally
            {
                // Runs on every path out of the server, so the process lives for exactly one
                // client session.
                ExitApp();
            }
        }

        /// <summary>
        /// Marshals Application.Exit onto the thread of the first open form; if Invoke throws, Exit
        /// is called directly from the current thread.
        /// </summary>
        private void ExitApp()
        {
            try
            {
                if (Application.OpenForms.Count > 0)
                {
                    Application.OpenForms[0].Invoke(new MethodInvoker(() =>
                    {
                        Application.Exit();
                    }));
                }
            }
            catch (Exception)
            {
                Application.Exit();
            }
        }
        /// <summary>
        /// Called from the pipe thread, which is why each WebView2 access checks InvokeRequired and
        /// marshals to the UI thread.
        /// </summary>
        private async Task<string> PostApiWithRedirectAsync(string navigateTo, string apiUrl, string jsonData)
        {
            // Trailing slashes are ignored, so a Source ending in "/" matches the same URL without
            // it and no reload happens.
            if (webView21.Source?.ToString().TrimEnd('/') != navigateTo.TrimEnd('/'))
            {
                var tcsNavigation = new TaskCompletionSource<bool>();

                EventHandler<CoreWebView2NavigationCompletedEventArgs> navHandler = (s, e) =>
                {
                    // TrySetResult lets later NavigationCompleted events fire without throwing.
                    tcsNavigation.TrySetResult(e.IsSuccess);
                };
                webView21.NavigationCompleted += navHandler;
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(() =>
                    {
                        webView21.CoreWebView2.Navigate(navigateTo);

                    }));
                }
                else
                {
                    webView21.CoreWebView2.Navigate(navigateTo);

                }
                var timeoutTask = Task.Delay(10000); // Timeout 10s
                // Waits up to 10 seconds; whether navigation succeeded or timed out is not
                // checked, and the request proceeds either way.
                await Task.WhenAny(tcsNavigation.Task, timeoutTask);
                webView21.NavigationCompleted -= navHandler;

            }

            // Polls up to 10 times, 500 ms apart, about 5 seconds in total, then continues even if
            // the page never became ready.
            for (int i = 0; i < 10; i++)
            {
                string readyState = "";
                if (InvokeRequired)
                {
                    // Invoke returns the Task started on the UI thread, which is then awaited
                    // here.
                    readyState = await (Task<string>)Invoke(new Func<Task<string>>(() => webView21.ExecuteScriptAsync("document.readyState")));
                }
                else
                {
                    readyState = await webView21.ExecuteScriptAsync("document.readyState");
                }
                // ExecuteScriptAsync returns JSON, so a string result keeps its quotes, which is
                // why the quoted forms are compared.
                if (readyState == "\"complete\"" || readyState == "\"interactive\"")
                    break;

                await Task.Delay(500);
            }

            var tcsMessage = new TaskCompletionSource<string>();

            EventHandler<CoreWebView2WebMessageReceivedEventArgs> msgHandler = null;

            // The handler detaches itself once its own reply comes. The page tags each reply with
            // the request's id, so a late reply to an earlier, timed-out request is ignored.
            string requestId = Guid.NewGuid().ToString("N") + ":";
            msgHandler = (s, e) =>
            {
                string message = e.TryGetWebMessageAsString();
                if (!message.StartsWith(requestId)) return;
                webView21.CoreWebView2.WebMessageReceived -= msgHandler;
                tcsMessage.TrySetResult(message.Substring(requestId.Length));
            };

            // Subscribing before the script runs means a fast reply cannot be missed.
            if (InvokeRequired)
            {
                Invoke(new Action(() =>
                {
                    webView21.CoreWebView2.WebMessageReceived += msgHandler;
                }));
            }
            else
            {
                webView21.CoreWebView2.WebMessageReceived += msgHandler;

            }

            // The fetch runs inside the loaded portal page, so it goes out from that page's
            // origin. The body is parsed and re-stringified, so invalid JSON throws inside the try
            // and comes back as "ERROR: ..."; the response text is returned whatever the HTTP
            // status.
            string script = $@"
    (async () => {{
        try {{
            const response = await fetch('{apiUrl}', {{
                method: 'POST',
                headers: {{ 'Content-Type': 'application/json' }},
                body: JSON.stringify(JSON.parse({ToJsStringLiteral(jsonData)})) 
            }});
            const result = await response.text();
            window.chrome.webview.postMessage('{requestId}' + result);
        }} catch (err) {{
            window.chrome.webview.postMessage('{requestId}ERROR: ' + err.message);
        }}
    }})();";

            if (InvokeRequired)
            {
                // BeginInvoke does not wait for the script; the reply is awaited through
                // tcsMessage instead.
                this.BeginInvoke(new Action(async () =>
                {
                    await webView21.ExecuteScriptAsync(script);
                }));
            }
            else
            {
                await webView21.ExecuteScriptAsync(script);

            }

            var apiTimeout = Task.Delay(20000);
            // Allows 20 seconds; on timeout the handler is removed and "TIMEOUT" is returned,
            // which StartServer sends back as "OK:TIMEOUT".
            var receivedTask = await Task.WhenAny(tcsMessage.Task, apiTimeout);

            if (receivedTask == apiTimeout)
            {
                if (InvokeRequired)
                {
                    Invoke(new Action(() =>
                    {
                        webView21.CoreWebView2.WebMessageReceived -= msgHandler;
                    }));
                }
                else
                {
                    webView21.CoreWebView2.WebMessageReceived -= msgHandler;
                }
                return "TIMEOUT";
            }

            return await tcsMessage.Task;
        }

        private static string ToJsStringLiteral(string value)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in value ?? string.Empty)
            {
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
                    sb.Append(c);
                else
                    sb.Append("\\u").Append(((int)c).ToString("x4"));
            }
            sb.Append('"');
            return sb.ToString();
        }

    }
    /// <summary>
    /// Holds the pipe name, which the constructor overrides from the first command-line argument.
    /// </summary>
    public class MyArgs
    {
        public string PipeName
        {
            get; set;
        } = "ObdeNixBrowserUI";
    }
    public class FileLogWriter
    {
        private readonly string logDirectory;
        private static FileLogWriter instance;
        /// <summary>
        /// Creates the log directory up front if it is missing.
        /// </summary>
        public FileLogWriter(string logDirectory)
        {
            this.logDirectory = logDirectory;
            if (!Directory.Exists(logDirectory))
            {
                Directory.CreateDirectory(logDirectory);
            }
        }

        /// <summary>
        /// Opens the file in append mode on each call; write errors are only printed to the console
        /// and never thrown to the caller.
        /// </summary>
        public void WriteLog(string logText)
        {
            string logFileName = GetLogFileName();
            string formattedLog = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {logText}";

            try
            {
                using (StreamWriter writer = new StreamWriter(logFileName, true))
                {
                    writer.WriteLine(formattedLog);
                }
            }
            catch (Exception ex)
            {
                // Xử lý lỗi ghi log
                Console.WriteLine("Error writing log: " + ex.Message);
            }
        }

        private string GetLogFileName()
        {
            DateTime now = DateTime.Now;
            // The month is not zero-padded, so month 3 gives browser_log_3_<year>.txt.
            return Path.Combine(logDirectory, $"browser_log_{now.Month}_{now.Year}.txt");
        }

        public static FileLogWriter Instance
        {
            get
            {
                // Created on first access, using a "logs" folder under the application base
                // directory.
                if (instance == null)
                {
                    string logDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
                    instance = new FileLogWriter(logDirectory);
                }
                return instance;
            }
        }
    }
}
