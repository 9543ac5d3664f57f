/*
 * Record pairing a package view model with an event name, compared by value.
 */
using FENDANIA.App.UI.ViewModels;

namespace FENDANIA.App.UI.Messaging
{
    public record SWPackageViewModelEvent(SWPackageViewModel ViewModel, SWPackageEvents EventName)
    {
        /// <summary>
        /// Static, so it is one fixed type-name string, not per instance.
        /// </summary>
        public static string EventId => nameof(SWPackageViewModelEvent);
    }
}
