/*
 * Checks that --list reports a new xterm named xterm, its accented title intact through the UTF-8
 * JSON, and a start value that parses as a long.
 */
using Xunit;

public class ListTests
{
    [Fact]
    public void ListsAnXtermWithItsPidNameTitleAndStart()
    {
        var xterm = Caller.Xterm("Fenêtre à lister");
        try
        {
            var entry = Caller.Listed(xterm);
            Assert.Equal("xterm", entry["name"]);
            Assert.Equal("Fenêtre à lister", entry["title"]);
            long.Parse((string)entry["started"]);
        }
        finally { xterm.Kill(); xterm.WaitForExit(); }
    }
}
