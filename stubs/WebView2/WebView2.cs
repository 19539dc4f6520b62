// Stand-in for the WebView2 control and its Edge runtime, which can't run here. It has only
// what Form1 and its designer call: Navigate does a real HTTP GET, and scripts run in Jint in a
// world of document.readyState, window, window.chrome.webview.postMessage and fetch.
using Jint;
using Jint.Native;
using Jint.Native.Json;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control, ISupportInitialize
    {
        public bool AllowExternalDrop { get; set; }
        public object CreationProperties { get; set; }
        public Color DefaultBackgroundColor { get; set; }
        public double ZoomFactor { get; set; }
        public Uri Source { get; internal set; }
        public Core.CoreWebView2 CoreWebView2 { get; private set; }
        public event EventHandler<Core.CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public void BeginInit() { }
        public void EndInit() { }

        /// <summary>
        /// Completes at once and builds a fresh CoreWebView2 on every call, unlike WebView2, which
        /// initializes once and gives back the same CoreWebView2 on later calls.
        /// </summary>
        public Task EnsureCoreWebView2Async()
        {
            CoreWebView2 = new Core.CoreWebView2(this);
            return Task.CompletedTask;
        }

        public Task<string> ExecuteScriptAsync(string script) => Task.FromResult(CoreWebView2.Execute(script));

        internal void OnNavigationCompleted(bool isSuccess) =>
            NavigationCompleted?.Invoke(this, new Core.CoreWebView2NavigationCompletedEventArgs(isSuccess));
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly WinForms.WebView2 _owner;
        private readonly Engine _engine = new Engine();

        internal CoreWebView2(WinForms.WebView2 owner)
        {
            _owner = owner;
            // This fetch throws unless an init object with headers is given, and its response
            // offers only text(), where a browser's fetch takes a URL alone and its response also
            // has status, ok and json().
            var install = _engine.Evaluate(@"var window = this, document = { readyState: 'complete' };
                (post, send) => {
                    window.chrome = { webview: { postMessage: post } };
                    window.fetch = (url, init) => new Promise((resolve, reject) =>
                        send(url, init.method, init.headers['Content-Type'], init.body,
                            text => resolve({ text: async () => text }), message => reject(new Error(message))));
                }");
            _engine.Invoke(install, new Action<string>(text =>
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(text))),
                new Action<string, string, string, string, JsValue, JsValue>(Send));
        }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        // Events are raised on the UI thread through the control: under Mono the synchronization
        // context stays with the first UI thread of the process.
        public async void Navigate(string uri)
        {
            _owner.Source = new Uri(uri);
            bool isSuccess;
            try
            {
                using (var response = await Http.GetAsync(uri).ConfigureAwait(false))
                    isSuccess = response.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                isSuccess = false;
            }
            _owner.BeginInvoke(new Action(() => _owner.OnNavigationCompleted(isSuccess)));
        }

        internal string Execute(string script)
        {
            var json = new JsonSerializer(_engine).Serialize(_engine.Evaluate(script));
            return json.IsUndefined() ? "null" : json.ToString();
        }

        // Sends a page's fetch and settles its promise on the UI thread.
        private async void Send(string url, string method, string contentType, string body, JsValue resolve, JsValue reject)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), url);
            if (body != null)
                request.Content = new StringContent(body, Encoding.UTF8, contentType);
            JsValue settle = resolve;
            string value;
            try
            {
                using (var response = await Http.SendAsync(request).ConfigureAwait(false))
                    value = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                settle = reject;
                value = ex.InnerException?.Message ?? ex.Message;
            }
            _owner.BeginInvoke(new Action(() =>
            {
                _engine.Invoke(settle, value);
                _engine.Advanced.ProcessTasks();
            }));
        }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;
        public bool IsSuccess { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) => _message = message;
        /// <summary>
        /// Returns the message as posted, without the check that makes WebView2 throw
        /// ArgumentException when the posted message is not a string.
        /// </summary>
        public string TryGetWebMessageAsString() => _message;
    }
}
