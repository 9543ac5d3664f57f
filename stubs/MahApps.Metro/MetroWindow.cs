// Stand-in for MahApps.Metro, which is not served: the main window derives from MetroWindow and
// uses only what WPF's Window gives it.
using System.Windows;

namespace MahApps.Metro.Controls;

public class MetroWindow : Window
{
}
