// Stand-in for the NuGet package Microsoft.Web.WebView2 (its Microsoft.Web.WebView2.Core part),
// which does not run under Mono. Only the types and members LanviLia's WebPanel uses, with the
// package's names and signatures. It fetches the page over HTTP, raises the Basic login request on
// a 401 challenge as the package does, and keeps the page's text for the control to show.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2Environment
    {
        /// <summary>The stand-in counts as installed, unless WEBVIEW2_BROWSER_EXECUTABLE_FOLDER
        /// (which the real loader reads too) names a folder that does not exist: the way to see
        /// the missing-runtime page here.</summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
        {
            string folder = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                throw new WebView2RuntimeNotFoundException("Couldn't find a compatible WebView2 Runtime installation.");
            return "stand-in";
        }
    }

    /// <summary>The values the stand-in reports, numbered as in the package.</summary>
    public enum CoreWebView2WebErrorStatus
    {
        Unknown = 0,
        Timeout = 7,
        ErrorHttpInvalidServerResponse = 8,
        ConnectionAborted = 9,
        ConnectionReset = 10,
        CannotConnect = 12,
        HostNameNotResolved = 13,
        ValidAuthenticationCredentialsRequired = 17,
    }

    public enum CoreWebView2CapturePreviewImageFormat
    {
        Png = 0,
    }

    public class CoreWebView2Deferral
    {
        private readonly TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
        internal Task Done => done.Task;

        public void Complete() => done.TrySetResult(true);
    }

    public class CoreWebView2BasicAuthenticationResponse
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public class CoreWebView2BasicAuthenticationRequestedEventArgs : EventArgs
    {
        private CoreWebView2Deferral deferral;

        internal CoreWebView2BasicAuthenticationRequestedEventArgs(string uri) { Uri = uri; }

        public string Uri { get; }
        public CoreWebView2BasicAuthenticationResponse Response { get; } = new CoreWebView2BasicAuthenticationResponse();
        public bool Cancel { get; set; }

        public CoreWebView2Deferral GetDeferral() => deferral ?? (deferral = new CoreWebView2Deferral());

        /// <summary>Done when the handler returned and any deferral was completed.</summary>
        internal Task Decided => deferral == null ? Task.CompletedTask : deferral.Done;
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool success, CoreWebView2WebErrorStatus status)
        {
            IsSuccess = success;
            WebErrorStatus = status;
        }

        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 view;
        /// <summary>Credentials a page accepted, per host:port, sent again with later requests
        /// as a browser does for the rest of the session.</summary>
        private readonly Dictionary<string, string> logins = new Dictionary<string, string>();
        private int navigation;

        internal CoreWebView2(WinForms.WebView2 view) { this.view = view; }

        /// <summary>What the control shows: the last page's text.</summary>
        internal string PageText = "";

        public event EventHandler<CoreWebView2BasicAuthenticationRequestedEventArgs> BasicAuthenticationRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public void Navigate(string uri) => Load(new Uri(uri), ++navigation);

        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using (var picture = new Bitmap(Math.Max(1, view.Width), Math.Max(1, view.Height)))
            {
                using (var g = Graphics.FromImage(picture)) view.Draw(g);
                picture.Save(imageStream, ImageFormat.Png);
            }
            return Task.CompletedTask;
        }

        private async void Load(Uri uri, int id)
        {
            string authorization;
            logins.TryGetValue(uri.Authority, out authorization);
            bool success = false;
            var status = CoreWebView2WebErrorStatus.Unknown;
            string text;
            while (true)
            {
                Tuple<int, string, string> answer;
                try { answer = await Task.Run(() => Get(uri, authorization)); }
                catch (Exception e) when (e is WebException || e is IOException)
                {
                    status = e is WebException ? StatusOf(((WebException)e).Status) : CoreWebView2WebErrorStatus.ConnectionReset;
                    text = "Can't reach this page\n" + uri + " (" + status + ")";
                    break;
                }
                // A newer navigation or a closed control ends this one without a word.
                if (id != navigation || view.IsDisposed) return;
                text = Strip(answer.Item3);
                if (answer.Item1 == 401)
                {
                    status = CoreWebView2WebErrorStatus.ValidAuthenticationCredentialsRequired;
                    if (answer.Item2 == null || !answer.Item2.StartsWith("Basic", StringComparison.OrdinalIgnoreCase)) break;
                    // Raised again after a refused answer, as the package does; Cancel leaves the
                    // 401 page.
                    var request = new CoreWebView2BasicAuthenticationRequestedEventArgs(uri.ToString());
                    BasicAuthenticationRequested?.Invoke(this, request);
                    await request.Decided;
                    if (id != navigation || view.IsDisposed) return;
                    if (request.Cancel || request.Response.UserName == null) break;
                    authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(request.Response.UserName + ":" + request.Response.Password));
                    continue;
                }
                success = answer.Item1 >= 200 && answer.Item1 < 300;
                if (success && authorization != null) logins[uri.Authority] = authorization;
                break;
            }
            if (id != navigation || view.IsDisposed) return;
            PageText = text;
            view.Invalidate();
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success, success ? CoreWebView2WebErrorStatus.Unknown : status));
        }

        /// <summary>One GET: status code, WWW-Authenticate and body. A failure before the answer
        /// is a WebException, one within its body an IOException.</summary>
        private static Tuple<int, string, string> Get(Uri uri, string authorization)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            // Straight to the device, never through a proxy from the environment.
            request.Proxy = null;
            request.Timeout = request.ReadWriteTimeout = 10000;
            if (authorization != null) request.Headers[HttpRequestHeader.Authorization] = authorization;
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return Tuple.Create((int)response.StatusCode, response.Headers[HttpResponseHeader.WwwAuthenticate], reader.ReadToEnd());
        }

        private static CoreWebView2WebErrorStatus StatusOf(WebExceptionStatus s)
        {
            switch (s)
            {
                case WebExceptionStatus.ConnectFailure: return CoreWebView2WebErrorStatus.CannotConnect;
                case WebExceptionStatus.NameResolutionFailure: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case WebExceptionStatus.Timeout: return CoreWebView2WebErrorStatus.Timeout;
                case WebExceptionStatus.ConnectionClosed: return CoreWebView2WebErrorStatus.ConnectionAborted;
                case WebExceptionStatus.ReceiveFailure: return CoreWebView2WebErrorStatus.ConnectionReset;
                case WebExceptionStatus.ServerProtocolViolation: return CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse;
                default: return CoreWebView2WebErrorStatus.Unknown;
            }
        }

        /// <summary>The page's text: scripts and styles dropped, tags to line breaks or spaces,
        /// entities decoded, blank lines left out.</summary>
        private static string Strip(string html)
        {
            html = Regex.Replace(html, @"<(script|style)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            html = Regex.Replace(html, @"<(br|/p|/div|/h\d|/tr|/li|/title|/label)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            html = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", " "));
            return string.Join("\n", html.Split('\n').Select(l => Regex.Replace(l, @"\s+", " ").Trim()).Where(l => l.Length > 0));
        }
    }
}
