/*
 * Registers a per-user custom URL scheme and handles its links by playing a validated stream
 * address. Main picks install, uninstall or link handling from the first argument. Install copies
 * the running executable into the local application data folder and writes registry keys so the
 * shell passes each link back as the sole argument. OpenFromUri parses the link's query and
 * rejects unsafe stream addresses. It then starts VLC directly when FindVlc locates it, or else
 * writes an .m3u playlist to the temp folder and opens that with the shell. Exceptions are caught
 * in Main and appended to a log file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;

internal static class Program
{
    static void Main(string[] args)
    {
        try
        {
            // With no arguments the executable installs itself. Arguments after the first are
            // ignored.
            if (args.Length == 0 || args[0].Equals("--install", StringComparison.OrdinalIgnoreCase))
            {
                Install();
                return;
            }

            if (args[0].Equals("--uninstall", StringComparison.OrdinalIgnoreCase))
            {
                Uninstall();
                return;
            }

            if (args[0].StartsWith("iptvhelper://", StringComparison.OrdinalIgnoreCase))
                OpenFromUri(args[0]);
        }
        catch (Exception ex)
        {
            // Log swallows its own failures, so nothing escapes Main from here.
            Log("Erro: " + ex);
        }
    }

    static void Install()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var installDir = Path.Combine(localAppData, "IPTVHelper");
        Directory.CreateDirectory(installDir);
        var target = Path.Combine(installDir, "IPTVHelper.exe");
        var source = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? "";
        // The copy is skipped when already running from the install location, such as a rerun of
        // the installed copy.
        if (!string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
            File.Copy(source, target, overwrite: true);

        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\iptvhelper");
        key.SetValue("", "URL:IPTV Helper Protocol");
        key.SetValue("URL Protocol", "");
        using var cmd = key.CreateSubKey(@"shell\open\command");
        // The shell replaces %1 with the whole link, so Main receives it as args[0] and takes the
        // link branch.
        cmd.SetValue("", $"\"{target}\" \"%1\"");

        using var app = Registry.CurrentUser.CreateSubKey(@"Software\Melnevia\IPTVHelper");
        app.SetValue("InstallPath", target);
        app.SetValue("Version", "1.0.0");

        // The link comes back through the new registration to the "installed" host, which returns
        // at once.
        Open("iptvhelper://installed");
    }

    static void Uninstall()
    {
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\iptvhelper", throwOnMissingSubKey: false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Melnevia\IPTVHelper", throwOnMissingSubKey: false);
    }

    internal static void OpenFromUri(string raw)
    {
        var uri = new Uri(raw);
        if (uri.Host.Equals("ping", StringComparison.OrdinalIgnoreCase) || uri.Host.Equals("installed", StringComparison.OrdinalIgnoreCase)) return;
        // Any host other than play is ignored as well.
        if (!uri.Host.Equals("play", StringComparison.OrdinalIgnoreCase)) return;

        var query = ParseQuery(uri.Query);
        var streamUrl = query.GetValueOrDefault("url", "");
        var name = query.GetValueOrDefault("name", "IPTV");
        // A non-numeric pos becomes 0 and negatives clamp to 0. For example, pos=-5 gives 0 and
        // pos=90 gives 90.
        var position = int.TryParse(query.GetValueOrDefault("pos", "0"), out var p) ? Math.Max(0, p) : 0;
        if (string.IsNullOrWhiteSpace(streamUrl)) return;
        // A leading dash would read as a player option, and a leading hash as a playlist directive
        // line, so both are refused.
        if (streamUrl.TrimStart().StartsWith("-") || streamUrl.TrimStart().StartsWith("#")) return;
        if (!Uri.TryCreate(streamUrl.Trim(), UriKind.Absolute, out var stream) || stream.Scheme is not ("http" or "https" or "rtsp" or "rtmp" or "rtp" or "udp")) return;

        var vlc = FindVlc();
        if (!string.IsNullOrWhiteSpace(vlc))
        {
            // ArgumentList passes each entry as one argument, so the URL cannot split into extra
            // options.
            var psi = new ProcessStartInfo { FileName = vlc, UseShellExecute = false };
            if (position > 0)
                psi.ArgumentList.Add("--start-time=" + position);
            psi.ArgumentList.Add(streamUrl);
            Process.Start(psi);
            return;
        }

        // Without VLC, playback goes to whatever application is associated with .m3u files.
        Open(WriteTempPlaylist(streamUrl, name, position));
    }

    internal static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // "?url=a%26b&name=My+Show" yields url "a&b" and name "My Show". A pair without '=' gets
        // an empty value, and a repeated key keeps its last value.
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var i = pair.IndexOf('=');
            var key = i < 0 ? pair : pair[..i];
            var value = i < 0 ? "" : pair[(i + 1)..];
            result[Uri.UnescapeDataString(key.Replace("+", " "))] = Uri.UnescapeDataString(value.Replace("+", " "));
        }
        return result;
    }

    internal static string? FindVlc()
    {
        // Fixed locations are checked in order first. The registry InstallDir is only a fallback.
        string[] direct =
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"VideoLAN\VLC\vlc.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"VideoLAN\VLC\vlc.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\VideoLAN\VLC\vlc.exe")
        };
        foreach (var candidate in direct)
            if (File.Exists(candidate)) return candidate;

        // Registry read errors count as not found.
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\VideoLAN\VLC");
            var installDir = key?.GetValue("InstallDir") as string;
            if (!string.IsNullOrWhiteSpace(installDir))
            {
                var candidate = Path.Combine(installDir, "vlc.exe");
                if (File.Exists(candidate)) return candidate;
            }
        }
        catch { }
        return null;
    }

    internal static string WriteTempPlaylist(string url, string name, int position)
    {
        // "News: 24/7" splits on ':' and '/' and rejoins as "News_ 24_7".
        var safeName = string.Join("_", name.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).Trim();
        if (string.IsNullOrWhiteSpace(safeName)) safeName = "IPTV";
        if (safeName.Length > 80) safeName = safeName[..80];
        // The same name reuses one temp file, which is overwritten.
        var path = Path.Combine(Path.GetTempPath(), safeName + ".m3u");
        var text = new StringBuilder();
        text.AppendLine("#EXTM3U");
        // The offset is written both as a start tag and a VLC option line, so players honoring
        // either start there.
        if (position > 0)
            text.AppendLine("#EXT-X-START:TIME-OFFSET=" + position + ",PRECISE=YES");
        // SingleLine keeps name and url from adding extra playlist lines.
        text.AppendLine("#EXTINF:-1," + SingleLine(name));
        if (position > 0)
            text.AppendLine("#EXTVLCOPT:start-time=" + position);
        text.AppendLine(SingleLine(url));
        File.WriteAllText(path, text.ToString(), Encoding.UTF8);
        return path;
    }

    private static string SingleLine(string value)
    {
        var sb = new StringBuilder(value.Length);
        foreach (var c in value)
            sb.Append(char.IsControl(c) || c == '\u2028' || c == '\u2029' ? ' ' : c);
        return sb.ToString().Trim();
    }

    internal static void Open(string target)
    {
        // Shell execution opens a file or link with its registered handler.
        Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true });
    }

    internal static void Log(string message)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IPTVHelper");
            Directory.CreateDirectory(dir);
            // Timestamps use sortable local time. Write failures are ignored, so logging never
            // throws.
            File.AppendAllText(Path.Combine(dir, "helper.log"), DateTime.Now.ToString("s") + " " + message + Environment.NewLine);
        }
        catch { }
    }
}
