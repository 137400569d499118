/*
 * Runs the built WindowsIconRefresh program under mono through Programs.Run and treats each line
 * it writes to standard error as one notification, checking the exit code, the order of the lines
 * and that standard output stays empty.
 */
using System.IO;
using Xunit;

public class WindowsIconRefreshTests
{
    /// <summary>
    /// Empty entries are dropped, so the newline Programs.Run appends after the last line adds no
    /// blank notification.
    /// </summary>
    static string[] Notified(Programs.Result result) =>
        result.Err.Split('\n', System.StringSplitOptions.RemoveEmptyEntries);

    [Fact]
    public void NotifiesEachExistingAbsolutePathInOrder()
    {
        // The space in the second name checks that a path holding a space reaches the program as
        // one argument.
        string first = Programs.TempFile("first.txt"), second = Programs.TempFile("second file.txt");
        File.WriteAllText(first, "1");
        File.WriteAllText(second, "2");
        var result = Programs.Run("001_part", "WindowsIconRefresh", new[] { first, second });
        Assert.Equal(0, result.Code);
        Assert.Equal(new[] { "SHChangeNotify 0x2000 0x1005 " + first, "SHChangeNotify 0x2000 0x1005 " + second }, Notified(result));
        Assert.Equal("", result.Out);
    }

    [Theory]
    [InlineData("relative.txt")]
    [InlineData("/no/such/file.txt")]
    public void StopsAtTheFirstRelativeOrMissingPath(string bad)
    {
        string first = Programs.TempFile("first.txt"), after = Programs.TempFile("after.txt");
        File.WriteAllText(first, "1");
        File.WriteAllText(after, "3");
        // The bad path sits between two existing files, so seeing only the first notified with
        // code 1 shows the run stopped there instead of skipping it.
        var result = Programs.Run("001_part", "WindowsIconRefresh", new[] { first, bad, after });
        Assert.Equal(1, result.Code);
        Assert.Equal(new[] { "SHChangeNotify 0x2000 0x1005 " + first }, Notified(result));
    }
}
