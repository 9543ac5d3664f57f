using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// Offers a staged self-update and reports whether the user chose to restart into it now.
/// </summary>
public sealed class ClientUpdateAvailableDialog : IClientUpdateAvailableDialog
{
    public async Task<bool> ShowAsync(string? version, System.Threading.CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var owner = Application.Current ?? throw new InvalidOperationException("The client-update available dialog requires WPF.");
        return await owner.Dispatcher.InvokeAsync(() => ShowDialogCore(version), System.Windows.Threading.DispatcherPriority.Normal, cancellationToken);
    }

    private static bool ShowDialogCore(string? version)
    {
        // Only the restart button sets DialogResult to true; Cancel, Escape and the title-bar
        // close leave it false.
        var window = new Window { Title = ZalnoRia.Core.WPF.Localization.Loc.Get("ClientUpdate.AvailableTitle"), Width = 480, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Application.Current?.MainWindow, ShowInTaskbar = false };
        AutomationProperties.SetAutomationId(window, "client-update.available-dialog");
        var restart = CreateButton(ZalnoRia.Core.WPF.Localization.Loc.Get("ClientUpdate.RestartNow"), "client-update.restart");
        restart.IsDefault = true;
        restart.Margin = new Thickness(0, 0, 8, 0);
        restart.Click += (_, __) => window.DialogResult = true;
        var cancel = CreateButton(ZalnoRia.Core.WPF.Localization.Loc.Get("Common.Cancel"), "client-update.cancel");
        cancel.IsCancel = true;
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
        actions.Children.Add(restart); actions.Children.Add(cancel);
        var body = new StackPanel { Margin = new Thickness(24) };
        body.Children.Add(new TextBlock { Text = ZalnoRia.Core.WPF.Localization.Loc.Get("ClientUpdate.StagedMessage", version ?? string.Empty), TextWrapping = TextWrapping.Wrap });
        body.Children.Add(actions);
        window.Content = body;
        return window.ShowDialog() == true;
    }

    private static Button CreateButton(string content, string automationId)
    {
        var button = new Button { Content = content, MinWidth = 110 };
        AutomationProperties.SetAutomationId(button, automationId);
        return button;
    }
}
