/*
 * Builds the About view from its XAML, logging any failure as critical before rethrowing it.
 */
using System.Windows.Controls;
using Microsoft.Extensions.Logging;

namespace FENDANIA.App.Views;

public partial class AboutView
{
    public AboutView()
    {
        try
        {
            InitializeComponent();
        }
        catch (Exception e)
        {
            App.Logger?.LogCritical(e, e.Message);
            throw;
        }
    }
}
