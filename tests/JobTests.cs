/*
 * Tests drive MainForm through the WebView2 stub on one UI thread, pumping its message queue with
 * Until until a condition holds. A script named xdg-open, placed first on PATH, stands in for the
 * browser: each address that Program.OpenOutside passes to it lands in a log that Opened reads
 * back. Each test starts from an empty log and no runtime-folder override, so results don't depend
 * on test order. Most tests first wait in Started for the offline page, then act as the page would
 * through Navigate, RequestNewWindow or RequestPermission.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;
using static Microsoft.Web.WebView2.Core.CoreWebView2PermissionKind;

// WinForms under Mono wants one UI thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
    private const string App = "https://app.pelvolio.example/", Other = "https://other.example/";

    // A fake xdg-open first on PATH is the user's browser: it logs each address.
    private const string Log = "browser/xdg-open.log";

    static JobTests()
    {
        Directory.CreateDirectory("browser");
        // $0 is the script's own path, so each call appends its first argument to
        // browser/xdg-open.log, which is Log relative to the working directory.
        File.WriteAllText("browser/xdg-open", "#!/bin/sh\necho \"$1\" >> \"$0.log\"\n");
        Process.Start("chmod", "+x browser/xdg-open").WaitForExit();
        // Putting the folder at the front of PATH makes Process.Start("xdg-open", uri) find this
        // script ahead of any installed one.
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath("browser") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public JobTests()
    {
        // xUnit creates a new instance for each test, so this runs before every test. It clears
        // the override that MissingRuntimeOffersTheDownloadAndCloses sets.
        File.WriteAllText(Log, "");
        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null);
    }

    // What reached the browser, after half a second's pumping.
    private static string[] Opened()
    {
        var end = DateTime.Now.AddSeconds(0.5);
        // The fixed wait lets the asynchronously started script finish writing. The condition
        // becomes true well before the 30-second limit in Until, so this wait never fails.
        Until(() => DateTime.Now > end);
        return File.ReadAllLines(Log);
    }

    private static void Until(Func<bool> done)
    {
        // Application.DoEvents every 10 ms lets async continuations and event handlers run on this
        // thread. A condition still false after 30 seconds fails the test.
        for (var end = DateTime.Now.AddSeconds(30); !done(); Thread.Sleep(10))
        {
            Assert.True(DateTime.Now < end, "timed out");
            Application.DoEvents();
        }
    }

    private static string Page(MainForm form)
    {
        // This gives null until EnsureCoreWebView2Async has created the core. It relies on the
        // WebView2 being the form's first control.
        return ((WebView2)form.Controls[0]).CoreWebView2?.View.Text;
    }

    // A shown window, once the unreachable app brought up the offline page.
    private static MainForm Started(out CoreWebView2 core)
    {
        var form = new MainForm();
        form.Show();
        Until(() => Page(form)?.Contains("Internet nahi hai") == true);
        core = ((WebView2)form.Controls[0]).CoreWebView2;
        return form;
    }

    /// <summary>
    /// GetLeftPart lowercases the scheme and host and drops the default port, so the mixed-case
    /// :443 address still matches. Http, a longer host, user info and port 8443 all change the
    /// authority, and Uri.TryCreate fails on null.
    /// </summary>
    [Theory]
    [InlineData(App, true)]
    [InlineData("HTTPS://App.Pelvolio.Example:443/a?b#c", true)]
    [InlineData("http://app.pelvolio.example/", false)]
    [InlineData("https://app.pelvolio.example.other.com/", false)]
    [InlineData("https://user@app.pelvolio.example/", false)]
    [InlineData("https://other.com/?" + App, false)]
    [InlineData("https://app.pelvolio.example:8443/", false)]
    [InlineData(null, false)]
    public void SameAppIsOnlyTheAppOrigin(string uri, bool same)
    {
        Assert.Equal(same, Program.SameApp(uri));
    }

    [Fact]
    public void StartShowsTheOfflinePage()
    {
        using (var form = Started(out var core))
        {
            Assert.Equal("Pelvolio", form.Text);
            Assert.True(Directory.Exists(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelvolio", "WebView2")));
            Assert.False(core.Settings.IsStatusBarEnabled || core.Settings.AreDevToolsEnabled);
        }
    }

    [Fact]
    public void OnlyAppPagesStayInside()
    {
        using (var form = Started(out var core))
        {
            core.Navigate("about:blank");
            // An about: address shows an empty page without downloading.
            Until(() => Page(form) == "");
            Assert.Empty(Opened());
            core.Navigate(Other);
            // The outside address reaches the browser, and the page stays empty, because its
            // navigation was cancelled.
            Assert.Equal(new[] { Other }, Opened());
            Assert.Equal("", Page(form));
            core.Navigate(App);
            Until(() => Page(form) != "");
            // The log still holds only the earlier address, so the app address stayed inside the
            // form.
            Assert.Single(Opened());
        }
    }

    [Fact]
    public void NewWindowsOutsideTheAppGoToTheBrowser()
    {
        using (Started(out var core))
        {
            // The returned Handled flag is false when the form leaves an app popup to the view. It
            // is true when the form has sent the address to the browser.
            Assert.False(core.RequestNewWindow(App + "popup"));
            Assert.True(core.RequestNewWindow(Other));
            Assert.Equal(new[] { Other }, Opened());
        }
    }

    [Fact]
    public void OnlyTheAppGetsItsPermissions()
    {
        using (Started(out var core))
        {
            Assert.All(new[] { Camera, ClipboardRead, Notifications, MultipleAutomaticDownloads },
                kind => Assert.Equal(CoreWebView2PermissionState.Allow, core.RequestPermission(App, kind)));
            // Microphone is denied even for the app, while the four other kinds are allowed.
            Assert.Equal(CoreWebView2PermissionState.Deny, core.RequestPermission(App, Microphone));
            Assert.Equal(CoreWebView2PermissionState.Deny, core.RequestPermission(Other, Camera));
        }
    }

    [Theory]
    [InlineData(DialogResult.Yes, "https://go.microsoft.com/fwlink/p/?LinkId=2124703")]
    [InlineData(DialogResult.No)]
    public void MissingRuntimeOffersTheDownloadAndCloses(DialogResult answer, params string[] opened)
    {
        // A folder that doesn't exist makes CreateAsync throw WebView2RuntimeNotFoundException.
        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", "/no/runtime");
        var form = new MainForm();
        var asked = false;
        using (var timer = new System.Windows.Forms.Timer { Interval = 50, Enabled = true })
        {
            // Answers the question box.
            timer.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()
                .ForEach(box => { asked = true; box.DialogResult = answer; });
            form.Show();
            Until(() => form.IsDisposed);
        }
        Assert.True(asked);
        Assert.Equal(opened, Opened());
    }
}
