/*
 * Calls the helper's static methods directly to check that query keys are matched without regard
 * to case, that + and %xx are decoded, and how playlist file names and lines are built.
 */
using System.IO;
using Xunit;

public class RuleTests
{
    [Fact]
    public void ParseQueryDecodesPairs()
    {
        var query = Program.ParseQuery("?Name=News+One&url=http%3A%2F%2Ftv.test&flag");
        Assert.Equal("News One", query["name"]);
        Assert.Equal("http://tv.test", query["URL"]);
        Assert.Equal("", query["flag"]);
    }

    [Fact]
    public void WriteTempPlaylistKeepsNamesAndLinesSafe()
    {
        // A name of only slashes falls back to IPTV.m3u, and a 90-character name is cut to 80
        // characters.
        foreach (var (name, file) in new[] { ("//", "IPTV.m3u"), (new string('a', 90), new string('a', 80) + ".m3u") })
        {
            var path = Program.WriteTempPlaylist("http://tv.test", name, 0);
            Assert.Equal(file, Path.GetFileName(path));
            File.Delete(path);
        }
        // Newlines in the name and URL become spaces, so each stays on one line.
        var playlist = Program.WriteTempPlaylist("http://tv.test/a\nb", "News\nOne", 0);
        Assert.Equal(new[] { "#EXTM3U", "#EXTINF:-1,News One", "http://tv.test/a b" }, File.ReadAllLines(playlist));
        File.Delete(playlist);
    }
}
