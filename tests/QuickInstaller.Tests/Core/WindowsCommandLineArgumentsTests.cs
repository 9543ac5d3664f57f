/*
 * Tests Windows-style command-line parsing, serialization that Parse reads back into the same
 * array, and Compose, which joins two argument strings while dropping the arguments they share.
 */
using ZalnoRia.Core;

namespace QuickInstaller.Tests.Core;

[TestClass]
public class WindowsCommandLineArgumentsTests
{
    [TestMethod]
    public void Parse_FollowsBackslashQuoteRules()
    {
        WindowsCommandLineArguments.Parse("""setup.exe /D="C:\Program Files\App" a\\\"b "x""y" "" """)
            .ShouldBe(["setup.exe", @"/D=C:\Program Files\App", "a\\\"b", "x\"y", ""]);
        // An unterminated quote throws FormatException.
        Should.Throw<FormatException>(() => WindowsCommandLineArguments.Parse("\"open"));
    }

    [TestMethod]
    public void Serialize_QuotesSoParseReadsTheSameArguments()
    {
        string[] arguments = [@"C:\Program Files\App\", "say \"hi\"", "", "/S"];
        var line = WindowsCommandLineArguments.Serialize(arguments);
        // The trailing backslash is doubled before the closing quote so it isn't read as escaping
        // it. Inner quotes are backslash-escaped, and the empty argument becomes a pair of quotes.
        line.ShouldBe("""
            "C:\Program Files\App\\" "say \"hi\"" "" /S
            """);
        WindowsCommandLineArguments.Parse(line).ShouldBe(arguments);
    }

    [TestMethod]
    [DataRow("a b c", "b c d", "a b c d")]
    [DataRow("a b c", "b", "a b c")]
    [DataRow("/S", "/norestart", "/S /norestart")]
    public void Compose_DropsTheOverlap(string left, string right, string expected)
        => WindowsCommandLineArguments.Compose(left, right).ShouldBe(expected);
}
