/*
 * Tests localization and the compiled WPF theme resources. The first test writes throwaway
 * language files to check culture fallback, user overrides and the change event. The second finds
 * the solution root, collects every literal Loc.Get key from the projects' sources and needs the
 * bundled English file to resolve each. Loc is static, so each test calls Init before reading
 * texts. The theme test loads built assemblies and lists their compiled BAML pages.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ZalnoRia.Core.WPF.Localization;

namespace QuickInstaller.Tests.Wpf;

[TestClass]
public class LocTests
{
    [TestMethod]
    public void Texts_ComeFromTheLanguageFiles_AndFollowALanguageChange()
    {
        // A random temp folder keeps runs apart; the outer finally deletes it even when an
        // assertion fails.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        var userFolder = Directory.CreateDirectory(Path.Combine(folder, "user")).FullName;
        try
        {
            File.WriteAllText(Path.Combine(folder, "en.json"), """{ "Common.Close": "Close", "Status.Found": "{0} apps found", "Common.Help": "Help" }""");
            File.WriteAllText(Path.Combine(folder, "de.json"), """{ "Common.Close": "Schließen", "Status.Found": "{0} Apps gefunden" }""");
            File.WriteAllText(Path.Combine(userFolder, "de.json"), """{ "Common.Close": "Zumachen" }""");
            var provider = new JsonLanguageProvider { LanguageFolder = folder, UserLanguageFolder = userFolder };

            provider.ResolveInitialCulture("de-AT").Name.ShouldBe("de-AT");
            // An unknown culture falls back, and the test accepts English or the machine's UI
            // culture.
            provider.ResolveInitialCulture("xx-unknown").Name.ShouldBeOneOf("en", CultureInfo.CurrentUICulture.Name);
            provider.CurrentCulture = CultureInfo.GetCultureInfo("en");
            Loc.Init(provider);
            var changes = 0;
            // The handler is kept in a local so it can be removed later, since a handler left on
            // the static event would outlive the test.
            EventHandler counter = (_, _) => changes++;
            Loc.LanguageChanged += counter;
            try
            {
                Loc.Get("Status.Found", 3).ShouldBe("3 apps found");
                // A missing key comes back unchanged; the key scan below relies on this to spot
                // untranslated keys.
                Loc.Get("Missing.Key").ShouldBe("Missing.Key");

                provider.CurrentCulture = CultureInfo.GetCultureInfo("de-AT"); // no de-AT file: de, then en

                changes.ShouldBe(1);
                Loc.Get("Common.Close").ShouldBe("Zumachen"); // the user's file first
                Loc.Get("Status.Found", 3).ShouldBe("3 Apps gefunden");
                // Help exists only in en.json, so this proves the chain reaches English.
                Loc.Get("Common.Help").ShouldBe("Help");
            }
            finally
            {
                Loc.LanguageChanged -= counter;
            }
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [TestMethod]
    public void The_bundled_English_file_has_a_text_for_every_key_the_code_asks_for()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "QuickInstaller.sln")))
        {
            root = Path.GetDirectoryName(root)!;
        }
        var provider = new JsonLanguageProvider { LanguageFolder = Path.Combine(root, "FENDANIA.App", "src", "Languages") };
        provider.CurrentCulture = provider.ResolveInitialCulture("en");
        Loc.Init(provider);
        // Only top-level folders holding a .csproj are scanned, and generated files under obj are
        // skipped. The pattern matches only a string literal as the first argument, so keys built
        // at run time go unchecked.
        var keys = Directory.EnumerateDirectories(root).Where(project => Directory.EnumerateFiles(project, "*.csproj").Any())
            .SelectMany(project => Directory.EnumerateFiles(project, "*.cs", SearchOption.AllDirectories))
            .Where(file => !file.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"))
            .SelectMany(file => Regex.Matches(File.ReadAllText(file), @"Loc\.Get\(\s*""([^""]+)""").Select(match => match.Groups[1].Value))
            .Distinct()
            .ToList();

        // If the folder layout were wrong and the scan found no keys, the check below would pass
        // on an empty list; this guards against that.
        keys.Count.ShouldBeGreaterThan(100);
        keys.Where(key => Loc.Get(key) == key).ShouldBeEmpty();
    }
}

[TestClass]
public class ThemeResourceTests
{
    /// <summary>
    /// WPF builds compiled XAML into the assembly's name.g.resources stream under lowercase .baml
    /// paths, and this returns those entry names.
    /// </summary>
    private static List<string> CompiledPages(string assemblyFile)
    {
        var assembly = System.Reflection.Assembly.LoadFile(assemblyFile);
        using var reader = new System.Resources.ResourceReader(assembly.GetManifestResourceStream(assembly.GetName().Name + ".g.resources")!);
        var names = new List<string>();
        for (var entry = reader.GetEnumerator(); entry.MoveNext();)
            names.Add((string)entry.Key);
        return names;
    }

    [TestMethod]
    public void The_theme_dictionaries_are_compiled_where_the_theme_manager_and_ThemeInfo_look_for_them()
    {
        var tests = AppContext.BaseDirectory;
        var root = tests;
        while (!File.Exists(Path.Combine(root, "QuickInstaller.sln")))
        {
            root = Path.GetDirectoryName(root)!;
        }
        // The tests' output path relative to their project is reused to find the app's output
        // under the same layout.
        var output = Path.GetRelativePath(Path.Combine(root, "tests", "QuickInstaller.Tests"), tests);

        // WpfThemeManager loads pack://application:,,,/QuickInstaller;component/Themes/BuiltIn/….
        CompiledPages(Path.Combine(root, "FENDANIA.App", output, "QuickInstaller.dll"))
            .ShouldContain("themes/builtin/quickinstaller.light.baml");
        // The icon pack assembly is taken from the test output folder, where it is found next to
        // the tests.
        CompiledPages(Path.Combine(tests, "QI.IconPacks.dll")).ShouldContain("themes/generic.baml");
    }
}
