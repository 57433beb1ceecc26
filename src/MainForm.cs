using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal class MainForm : Form
{
    private readonly WebView2 web;

    // Offline page, embedded in the exe. It has no internet to fetch from, so
    // everything is inline: no network, no scripts from anywhere else.
    //
    // The button retries; 'online' retries on its own the moment internet is
    // back. The body is the same flat #f6f4ef field Pelvolio opens to, so a
    // momentary offline page does not flash a different colour.
    private const string OfflinePage = @"<!doctype html>
<html lang=""hi"">
<head>
<meta charset=""utf-8"">
<title>Pelvolio</title>
<style>
  body { margin: 0; min-height: 100vh; display: grid; place-items: center; background: #f6f4ef;
         color: #2b2924; font: 16px/1.5 'Segoe UI', system-ui, sans-serif; }
  main { max-width: 420px; padding: 32px; text-align: center; }
  h1 { margin: 0 0 8px; font-size: 22px; }
  p { margin: 0 0 4px; color: #5c574d; }
  button { margin-top: 20px; height: 44px; padding: 0 24px; border: 0; border-radius: 10px;
           background: #1e4e8c; color: #fff; font: inherit; font-weight: 600; cursor: pointer; }
  button:hover { background: #173f73; }
</style>
</head>
<body>
<main>
  <h1>Internet nahi hai</h1>
  <p>Pelvolio ko chalane ke liye internet chahiye.</p>
  <p>No internet. Pelvolio needs internet to open.</p>
  <button id=""retry"" type=""button"">Dobara koshish karo / Try again</button>
</main>
<script>
  const retry = () => location.replace('https://app.pelvolio.example/');
  document.getElementById('retry').addEventListener('click', retry);
  // Opens Pelvolio by itself as soon as the net is back.
  window.addEventListener('online', retry);
</script>
</body>
</html>";

    public MainForm()
    {
        Text = "Pelvolio";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        BackColor = Color.FromArgb(0xF6, 0xF4, 0xEF);
        MinimumSize = new Size(1024, 640);
        Size = new Size(1366, 820);
        StartPosition = FormStartPosition.CenterScreen;
        // Size and CenterScreen take effect when the user restores the window from maximized.
        WindowState = FormWindowState.Maximized;

        web = new WebView2
        {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = BackColor,
        };
        Controls.Add(web);

        Load += async (s, e) =>
        {
            await StartAsync();
        };
    }

    // The whole app: one window, one page.
    private async Task StartAsync()
    {
        // Pelvolio's data lives here, in the user's own profile.
        var data = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Pelvolio", "WebView2");

        CoreWebView2Environment env;
        try
        {
            // A null browser folder uses the installed runtime. The user data folder keeps cookies
            // and storage per Windows user.
            env = await CoreWebView2Environment.CreateAsync(null, data);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // WebView2 Runtime missing. Ask before fetching.
            var go = MessageBox.Show(this,
                "Pelvolio ko chalane ke liye Microsoft Edge WebView2 chahiye. Abhi download karein?\n\n" +
                "Pelvolio needs Microsoft Edge WebView2. Download it now?",
                "Pelvolio", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (go == DialogResult.Yes)
            {
                Program.OpenOutside(
                    "https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            }
            // The window closes whether or not the user chose to download, since there is nothing
            // to show without a runtime.
            Close();
            return;
        }

        // This must use the environment created above so the data folder applies; only after it
        // finishes is CoreWebView2 non-null.
        await web.EnsureCoreWebView2Async(env);
        var core = web.CoreWebView2;

        // This hides the link preview that would otherwise appear at the bottom of the page.
        core.Settings.IsStatusBarEnabled = false;
        // No devtools on a shipped app.
        core.Settings.AreDevToolsEnabled = false;

        // Stay in the app. Anything that asks for a new window (or a target=_blank
        // link) goes to the user's browser and comes back.
        core.NewWindowRequested += (s, e) =>
        {
            // Leaving Handled unset lets WebView2 open same-app popups in its own new window.
            if (Program.SameApp(e.Uri))
                return;
            e.Handled = true;
            Program.OpenOutside(e.Uri);
        };
        core.NavigationStarting += (s, e) =>
        {
            // data: and about: pages stay in the view instead of being handed to the outside
            // browser. Every other non-app address is cancelled here and opened outside.
            if (Program.SameApp(e.Uri) || e.Uri.StartsWith("data:") || e.Uri.StartsWith("about:"))
                return;
            e.Cancel = true;
            Program.OpenOutside(e.Uri);
        };

        // No internet is not an error screen from Edge; it is an error screen
        // Pelvolio owns. Cancelled navigations are left alone.
        core.NavigationCompleted += (s, e) =>
        {
            // Cancelling a navigation in NavigationStarting ends it as OperationCanceled, so links
            // sent to the outside browser must not trigger the offline page. Any other failure,
            // not only lost internet, shows the offline page.
            if (e.IsSuccess || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
                return;
            core.NavigateToString(OfflinePage);
        };

        // Only the app's own pages get these permissions; everything else is denied.
        core.PermissionRequested += (s, e) =>
        {
            // Even the app's own pages are denied every permission kind not listed here.
            bool allowed =
                Program.SameApp(e.Uri) &&
                (e.PermissionKind == CoreWebView2PermissionKind.Camera ||
                 e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead ||
                 e.PermissionKind == CoreWebView2PermissionKind.Notifications ||
                 e.PermissionKind == CoreWebView2PermissionKind.MultipleAutomaticDownloads);
            e.State = allowed ? CoreWebView2PermissionState.Allow
                              : CoreWebView2PermissionState.Deny;
        };

        // Navigation comes last so every handler above is attached before the first request.
        core.Navigate("https://app.pelvolio.example/");
    }
}
