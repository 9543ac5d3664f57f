/*
 * Declares one method for view models whose app list can be put back into its normal order.
 */
using System.Windows;
using ZalnoRia.Core.Windows;
using CommunityToolkit.Mvvm.Input;
using ZalnoRia.Core.WPF.DataTypes;
using FENDANIA.App.Models;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace FENDANIA.App.UI.ViewModels;

public interface IUpdateAppsNameOrderViewModel
{
    void RestoreNormalAppsOrder();
}
