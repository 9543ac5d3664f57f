/*
 * Checks how AppStartupInfo turns the raw argument array into switches. A leading "/" or "-"
 * starts a switch, the plain words after it are joined with spaces as its value, a switch with no
 * words maps to null, and naming the same switch twice, with either prefix, throws
 * ArgumentException.
 */
using ZalnoRia.Core.Windows.Configuration;

namespace QuickInstaller.Tests.Windows;

[TestClass]
public class AppStartupInfoTests
{
    [TestMethod]
    public void Arguments_BecomeTheSwitchesTheProgramReads()
    {
        // Arguments is static and shared, so it is saved here and restored in finally to keep
        // other tests unaffected.
        var original = AppStartupInfo.Arguments;
        try
        {
            AppStartupInfo.Arguments = ["/CHECKAPPUPDATES", "/INSTALLED", "/LOG", "C:\\logs", "now", "-MINIMIZED"];
            var switches = AppStartupInfo.ArgumentsDictionary;

            switches.Keys.ShouldBe(["CHECKAPPUPDATES", "INSTALLED", "LOG", "MINIMIZED"]);
            switches["LOG"].ShouldBe("C:\\logs now");
            switches["INSTALLED"].ShouldBeNull();

            AppStartupInfo.Arguments = ["/UPDATE", "-UPDATE"];
            Should.Throw<ArgumentException>(() => AppStartupInfo.ArgumentsDictionary);
        }
        finally
        {
            AppStartupInfo.Arguments = original;
        }
    }
}
