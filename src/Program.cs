using System;
using System.Diagnostics;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }

    // Pelvolio's own origin only: https, this host, default port, no user info.
    internal static bool SameApp(string uri)
    {
        return Uri.TryCreate(uri, UriKind.Absolute, out var u) &&
            u.GetLeftPart(UriPartial.Authority) == "https://app.pelvolio.example";
    }

    internal static void OpenOutside(string uri)
    {
        // Mono's Process.Start never falls back to xdg-open for a URL.
        if (Environment.OSVersion.Platform == PlatformID.Unix)
            Process.Start("xdg-open", uri);
        else
            Process.Start(uri);
    }
}
