/*
 * Runs the built helper as a child process with HOME and TMPDIR pointed at a fresh temporary
 * folder, so its registry keys (folders under ~/.registry), its installed copy and its log all
 * land there. Each test checks both output streams and the files left behind. Links are handed to
 * the xdg-open script in the stubs folder. Tests that open a link first run --install so the
 * protocol key exists. Dispose removes the whole folder afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class JobTests : IDisposable
{
    /// <summary>
    /// Four levels up from the test output folder reaches the stubs folder.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
    static readonly string Helper = Path.Combine(AppContext.BaseDirectory, "app", "IPTVHelper");
    static readonly string XdgOpen = Path.Combine(Stubs, "xdg-open");
    const string Link = "iptvhelper://play?url=http%3A%2F%2Ftv.test%2Flive%3Fch%3D1&name=News+One&pos=90";
    readonly string home = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// The copy and log paths checked below sit under this folder.
    /// </summary>
    public JobTests() => Directory.CreateDirectory(Path.Combine(home, ".local/share"));

    public void Dispose() => Directory.Delete(home, true);

    string Copy => Path.Combine(home, ".local/share/IPTVHelper/IPTVHelper.exe");

    string LogFile => Path.Combine(home, ".local/share/IPTVHelper/helper.log");

    /// <summary>
    /// A key is a folder, and a value is a file inside it; @ is the default value.
    /// </summary>
    string Key(string name) => Path.Combine(home, ".registry/HKCU/Software", name);

    string Value(string name) => File.ReadAllText(Key(name));

    void SetVlc()
    {
        // The player's InstallDir value points at the stubs folder.
        var key = Directory.CreateDirectory(Path.Combine(home, ".registry/HKLM/SOFTWARE/VideoLAN/VLC"));
        File.WriteAllText(Path.Combine(key.FullName, "InstallDir"), Stubs);
    }

    (string, string) Run(string file, string argument)
    {
        // Passing the link as a single list entry keeps its spaces and ampersands from splitting
        // it.
        var psi = new ProcessStartInfo(file, new[] { argument }) { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.Environment["HOME"] = home;
        psi.Environment["TMPDIR"] = home;
        // Stubs comes first so its scripts win over system ones; the colon is the Unix PATH
        // separator.
        psi.Environment["PATH"] = Stubs + ":" + psi.Environment["PATH"];
        // Without XDG_DATA_HOME, the data folder falls back to HOME/.local/share.
        psi.Environment.Remove("XDG_DATA_HOME");
        using var process = Process.Start(psi)!;
        // Stderr is read asynchronously while stdout is drained, so a full pipe cannot block the
        // child.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (output, error.Result);
    }

    [Fact]
    public void InstallCopiesItselfRegistersTheProtocolAndStartsTheCopy()
    {
        Assert.Equal(("", ""), Run(Helper, "--install"));
        Assert.True(File.Exists(Copy));
        Assert.Equal("URL:IPTV Helper Protocol", Value("Classes/iptvhelper/@"));
        // URL Protocol must exist with an empty value.
        Assert.Equal("", Value("Classes/iptvhelper/URL Protocol"));
        Assert.Equal($"\"{Copy}\" \"%1\"", Value("Classes/iptvhelper/shell/open/command/@"));
        Assert.Equal(Copy, Value("Melnevia/IPTVHelper/InstallPath"));
        Assert.Equal("1.0.0", Value("Melnevia/IPTVHelper/Version"));
        Assert.False(File.Exists(LogFile));
    }

    [Fact]
    public void UninstallDeletesBothKeysAndCanRunAgain()
    {
        Run(Helper, "--install");
        Run(Helper, "--uninstall");
        Assert.False(Directory.Exists(Key("Classes/iptvhelper")));
        Assert.False(Directory.Exists(Key("Melnevia/IPTVHelper")));
        // Uninstalling again with both keys gone must still print nothing.
        Assert.Equal(("", ""), Run(Helper, "--uninstall"));
        Assert.False(File.Exists(LogFile));
    }

    [Fact]
    public void PlayLinkStartsVlcAtThePosition()
    {
        Run(Helper, "--install");
        SetVlc();
        // The url parameter is percent-decoded, and pos=90 becomes --start-time=90.
        Assert.Equal(("vlc: --start-time=90 http://tv.test/live?ch=1\n", ""), Run(XdgOpen, Link));
    }

    [Fact]
    public void PlayLinkWithoutVlcOpensAPlaylist()
    {
        Run(Helper, "--install");
        // The + in the name decodes to a space, and the playlist goes to TMPDIR.
        var playlist = Path.Combine(home, "News One.m3u");
        Assert.Equal(($"open: {playlist}\n", ""), Run(XdgOpen, Link));
        Assert.Equal(new[] { "#EXTM3U", "#EXT-X-START:TIME-OFFSET=90,PRECISE=YES", "#EXTINF:-1,News One", "#EXTVLCOPT:start-time=90", "http://tv.test/live?ch=1" }, File.ReadAllLines(playlist));
    }

    [Fact]
    public void LinksThatStartNothing()
    {
        Run(Helper, "--install");
        SetVlc();
        // None of these links may print, leave a playlist or write the log.
        foreach (var link in new[] { "iptvhelper://play?name=News", "iptvhelper://play?url=--help", "iptvhelper://play?url=%23EXTM3U", "iptvhelper://play?url=%2Fhome%2Fa.ts", "iptvhelper://ping" })
            Assert.Equal(("", ""), Run(XdgOpen, link));
        Assert.Empty(Directory.GetFiles(home, "*.m3u"));
        Assert.False(File.Exists(LogFile));
    }

    [Fact]
    public void InvalidLinkIsLogged()
    {
        // A malformed link is logged without any install first.
        Run(Helper, "iptvhelper://[");
        Assert.Contains("Erro: System.UriFormatException", File.ReadAllText(LogFile));
    }
}
