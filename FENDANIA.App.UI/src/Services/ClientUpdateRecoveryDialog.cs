/*
 * Asks the user how to recover from a failed client update by showing a modal WPF window, built in
 * code, that offers Retry, Repair or Cancel, and returns the chosen value. ShowAsync moves the
 * work onto the application's dispatcher. There ShowDialogCore builds the window, wires each
 * button to a captured local, blocks in ShowDialog and returns that local once the window closes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace FENDANIA.App.UI.Services;

public sealed class ClientUpdateRecoveryDialog : IClientUpdateRecoveryDialog
{
    public async Task<ClientUpdateRecoveryChoice> ShowAsync(System.Threading.CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Without a running WPF Application there is no dispatcher to show the window on, so the
        // call fails here rather than later.
        var owner = Application.Current ?? throw new InvalidOperationException("The client-update recovery dialog requires WPF.");
        // The token can abort the operation only while it waits in the dispatcher queue; once the
        // dialog is open, cancelling does not close it.
        return await owner.Dispatcher.InvokeAsync(ShowDialogCore, System.Windows.Threading.DispatcherPriority.Normal, cancellationToken);
    }

    private static ClientUpdateRecoveryChoice ShowDialogCore()
    {
        // Starts as Cancel, so Esc, the Cancel button and closing the window from its title bar
        // all return Cancel without handlers of their own.
        var choice = ClientUpdateRecoveryChoice.Cancel;
        var window = new Window { Title = ZalnoRia.Core.WPF.Localization.Loc.Get("ClientUpdate.RecoveryTitle"), Width = 560, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Application.Current?.MainWindow, ShowInTaskbar = false };
        AutomationProperties.SetAutomationId(window, "client-update.recovery-dialog");
        var retry = CreateButton(ZalnoRia.Core.WPF.Localization.Loc.Get("ClientUpdate.Retry"), "client-update.retry");
        // Setting DialogResult closes the modal window, which ends ShowDialog after choice has
        // been set.
        retry.Click += (_, __) => { choice = ClientUpdateRecoveryChoice.Retry; window.DialogResult = true; };
        var repair = CreateButton(ZalnoRia.Core.WPF.Localization.Loc.Get("ClientUpdate.Repair"), "client-update.repair");
        repair.Click += (_, __) => { choice = ClientUpdateRecoveryChoice.Repair; window.DialogResult = true; };
        var cancel = CreateButton(ZalnoRia.Core.WPF.Localization.Loc.Get("Common.Cancel"), "client-update.cancel");
        // IsCancel lets both Esc and a click close the window with a false result, leaving choice
        // at Cancel.
        cancel.IsCancel = true;
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
        retry.Margin = repair.Margin = new Thickness(0, 0, 8, 0);
        actions.Children.Add(retry); actions.Children.Add(repair); actions.Children.Add(cancel);
        var body = new StackPanel { Margin = new Thickness(24) };
        body.Children.Add(new TextBlock { Text = ZalnoRia.Core.WPF.Localization.Loc.Get("ClientUpdate.Failed"), TextWrapping = TextWrapping.Wrap });
        body.Children.Add(actions);
        window.Content = body;
        window.ShowDialog();
        return choice;
    }

    private static Button CreateButton(string content, string automationId)
    {
        var button = new Button { Content = content, MinWidth = 110 };
        AutomationProperties.SetAutomationId(button, automationId);
        return button;
    }
}
