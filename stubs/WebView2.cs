// Stand-in for the Edge WebView2 runtime and SDK, which run only on Windows: it shows a page's
// HTML as text, runs no script and raises the events MainForm handles.
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// CreateAsync here fails only when a folder is named, by argument or environment variable, and
    /// is missing. With no folder named it always succeeds, while the real runtime throws
    /// WebView2RuntimeNotFoundException whenever no runtime is installed.
    /// </summary>
    internal enum CoreWebView2WebErrorStatus { Unknown, HostNameNotResolved, OperationCanceled }

    internal enum CoreWebView2PermissionKind { Microphone, Camera, Notifications, ClipboardRead, MultipleAutomaticDownloads }

    internal enum CoreWebView2PermissionState { Default, Allow, Deny }

    internal class WebView2RuntimeNotFoundException : Exception
    {
    }

    internal class CoreWebView2Environment
    {
        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            // The runtime starts in the background.
            await Task.Yield();
            var folder = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (folder != null && !Directory.Exists(folder))
                throw new WebView2RuntimeNotFoundException();
            Directory.CreateDirectory(userDataFolder);
            return new CoreWebView2Environment();
        }
    }

    internal class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled = true, AreDevToolsEnabled = true;
    }

    internal class CoreWebView2NewWindowRequestedEventArgs
    {
        public string Uri;
        public bool Handled;
    }

    internal class CoreWebView2NavigationStartingEventArgs
    {
        public string Uri;
        public bool Cancel;
    }

    internal class CoreWebView2NavigationCompletedEventArgs
    {
        public bool IsSuccess;
        public CoreWebView2WebErrorStatus WebErrorStatus;
    }

    internal class CoreWebView2PermissionRequestedEventArgs
    {
        public string Uri;
        public CoreWebView2PermissionKind PermissionKind;
        public CoreWebView2PermissionState State;
    }

    internal class CoreWebView2
    {
        public readonly CoreWebView2Settings Settings = new CoreWebView2Settings();
        internal TextBox View;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;

        public async void Navigate(string uri)
        {
            if (!Starting(uri))
                return;
            try
            {
                Show(uri.StartsWith("about:") ? "" : await new WebClient().DownloadStringTaskAsync(uri));
            }
            catch (WebException e)
            {
                Completed(false, e.Status == WebExceptionStatus.NameResolutionFailure
                    ? CoreWebView2WebErrorStatus.HostNameNotResolved : CoreWebView2WebErrorStatus.Unknown);
            }
        }

        public void NavigateToString(string html)
        {
            if (Starting("data:text/html," + Uri.EscapeDataString(html)))
                Show(html);
        }

        // The page's side: a script's window.open and a site's permission request.
        public bool RequestNewWindow(string uri)
        {
            var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
            NewWindowRequested?.Invoke(this, e);
            return e.Handled;
        }

        public CoreWebView2PermissionState RequestPermission(string uri, CoreWebView2PermissionKind kind)
        {
            var e = new CoreWebView2PermissionRequestedEventArgs { Uri = uri, PermissionKind = kind };
            PermissionRequested?.Invoke(this, e);
            return e.State;
        }

        private bool Starting(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, e);
            if (e.Cancel)
                Completed(false, CoreWebView2WebErrorStatus.OperationCanceled);
            return !e.Cancel;
        }

        private void Show(string html)
        {
            View.Text = html;
            Completed(true, CoreWebView2WebErrorStatus.Unknown);
        }

        private void Completed(bool success, CoreWebView2WebErrorStatus status)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success, WebErrorStatus = status });
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    internal class WebView2 : Control
    {
        public Color DefaultBackgroundColor;
        public CoreWebView2 CoreWebView2;

        /// <summary>
        /// The environment argument is ignored here, and the core is created before the task is
        /// returned. The real control starts the runtime in the background and sets CoreWebView2
        /// only once initialization finishes.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            var view = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, BackColor = DefaultBackgroundColor };
            Controls.Add(view);
            CoreWebView2 = new CoreWebView2 { View = view };
            return Task.CompletedTask;
        }
    }
}
