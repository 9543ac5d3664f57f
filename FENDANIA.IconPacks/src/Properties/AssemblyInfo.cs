using System.Windows;

// Themes/Generic.xaml holds PackIconQI's default style.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
