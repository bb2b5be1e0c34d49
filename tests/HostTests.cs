/*
 * Runs the host on a temp file of two lines, expecting a segment with one text event per line,
 * written as event names to a .out file. It expects exit code 1 once the file is deleted.
 */
using System.IO;
using System.Text;
using Xunit;

public class HostTests
{
    [Fact]
    public void HostWritesTheEventsOfEachLineAndRefusesAMissingFile()
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "one\ntwo\n", new UTF8Encoding(true));
        Assert.Equal(0, Program.Main(new[] { path }));
        Assert.Equal(new[]
        {
            "StartOfInput", "StartSegment", "Text", "EndSegment", "StartSegment", "Text", "EndSegment", "EndOfInput"
        }, File.ReadAllLines(path + ".out"));
        File.Delete(path + ".out");
        File.Delete(path);
        Assert.Equal(1, Program.Main(new[] { path }));
    }
}
