/*
 * Checks that JsonSettingsReader returns defaults when its file doesn't exist, round-trips a saved
 * object, and reads a single section chosen by type name or by an explicit name.
 */
using ZalnoRia.Core.Common.Json;

namespace QuickInstaller.Tests.Core;

[TestClass]
public class JsonSettingsReaderTests
{
    public class DisplaySettings
    {
        public string? Theme { get; set; }
        public int Columns { get; set; }
    }

    [TestMethod]
    public void SavedSettings_LoadBack_WholeAndBySection()
    {
        var file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".json");
        try
        {
            var reader = new JsonSettingsReader(file);
            reader.Load<DisplaySettings>().Columns.ShouldBe(0); // no file yet: defaults

            reader.Save(new DisplaySettings { Theme = "Dark", Columns = 3 });
            var loaded = reader.Load<DisplaySettings>();
            loaded.Theme.ShouldBe("Dark");
            loaded.Columns.ShouldBe(3);

            // The section name is the type name without the "Settings" suffix, camel-cased.
            File.WriteAllText(file, """{ "display": { "theme": "Light", "columns": 2 }, "other": {} }""");
            reader.LoadSection<DisplaySettings>().Theme.ShouldBe("Light");
            // A named section missing from the file gives a default object with a null Theme
            // rather than an exception.
            reader.LoadSection<DisplaySettings>("missing").Theme.ShouldBeNull();
        }
        finally
        {
            File.Delete(file);
        }
    }
}
