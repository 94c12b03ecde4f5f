using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using LanviLia.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LanviLia
{
    /// <summary>A device's web interface in WebView2. A note (loading, failed, not logged in, no
    /// runtime) covers the view until the page has loaded.</summary>
    internal sealed class WebPanel : Panel
    {
        /// <summary>"user:password" for the next login dialog (the --login option).</summary>
        public static string TestLogin;

        private readonly string url;
        private readonly Func<bool> initialPassword;
        private readonly WebView2 view = new WebView2 { Dock = DockStyle.Fill, Visible = false };
        private Control note;
        private string user = "fadmin";
        /// <summary>The initial password is offered only once: after a refusal the device has
        /// another one.</summary>
        private bool triedInitial;
        /// <summary>Set when the dialog's answer went out, so a new request means it was refused.</summary>
        private bool asked;
        private bool cancelled;

        public WebPanel(string url, Func<bool> initialPassword)
        {
            this.url = url;
            this.initialPassword = initialPassword;
            Dock = DockStyle.Fill;
            BackColor = Color.White;
            Controls.Add(view);
            Start();
        }

        private async void Start()
        {
            ShowNote(new MessagePanel("", L.T("web.loading", url)));
            try
            {
                CoreWebView2Environment.GetAvailableBrowserVersionString();
                await view.EnsureCoreWebView2Async();
            }
            catch (WebView2RuntimeNotFoundException)
            {
                Button open = Theme.Button(L.T("dev.openbrowser"));
                open.Click += (s, e) => Program.OpenInBrowser(url);
                ShowNote(new MessagePanel(L.T("web.noruntime.title"), L.T("web.noruntime.text"), open));
                return;
            }
            view.CoreWebView2.BasicAuthenticationRequested += OnLogin;
            view.CoreWebView2.NavigationCompleted += OnLoaded;
            Load();
        }

        public void Reload()
        {
            // Before the view is ready (or without a runtime) there is nothing to load again.
            if (view.CoreWebView2 != null) Load();
        }

        private void Load()
        {
            asked = cancelled = false;
            ShowNote(new MessagePanel("", L.T("web.loading", url)));
            view.CoreWebView2.Navigate(url);
        }

        private async void OnLogin(object sender, CoreWebView2BasicAuthenticationRequestedEventArgs e)
        {
            if (!triedInitial && initialPassword())
            {
                triedInitial = true;
                e.Response.UserName = "fadmin";
                e.Response.Password = Proto.DefaultPassword;
                return;
            }
            bool wrong = asked;
            // The dialog is shown after the handler has returned, under a deferral, as WebView2
            // wants no modal loop inside its events.
            CoreWebView2Deferral deferral = e.GetDeferral();
            await Task.Yield();
            using (LoginDialog dialog = new LoginDialog(new Uri(e.Uri).Authority, user, wrong))
            {
                if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
                {
                    e.Response.UserName = user = dialog.User;
                    e.Response.Password = dialog.Password;
                    asked = true;
                }
                else
                {
                    e.Cancel = cancelled = true;
                    Button login = Theme.Button(L.T("web.login"));
                    login.Click += (s, a) => Reload();
                    ShowNote(new MessagePanel(L.T("web.nologin.title"), L.T("web.nologin.text", url), login));
                }
            }
            deferral.Complete();
        }

        private void OnLoaded(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            asked = false;
            // A cancelled login ends in a failed navigation too; "not logged in" already shows.
            if (cancelled) return;
            if (e.IsSuccess)
            {
                ShowNote(null);
                return;
            }
            Button retry = Theme.Button(L.T("web.retry"));
            retry.Click += (s, a) => Reload();
            ShowNote(new MessagePanel(L.T("web.failed.title"), L.T("web.failed.text", url, e.WebErrorStatus), retry));
        }

        /// <summary>Puts a note over the view, or with null shows the view.</summary>
        private void ShowNote(Control next)
        {
            if (note != null)
            {
                Controls.Remove(note);
                note.Dispose();
            }
            note = next;
            view.Visible = next == null;
            if (next == null) return;
            Controls.Add(next);
            next.BringToFront();
        }

        public async Task<Image> CaptureAsync()
        {
            if (note != null || view.CoreWebView2 == null) return null;
            using (MemoryStream png = new MemoryStream())
            {
                await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, png);
                png.Position = 0;
                // A copy, since an Image read from a stream needs the stream for its lifetime.
                using (Image shot = Image.FromStream(png)) return new Bitmap(shot);
            }
        }
    }
}
