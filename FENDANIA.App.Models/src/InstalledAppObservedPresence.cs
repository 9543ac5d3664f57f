/*
 * Three ways an installed app can be observed as present.
 */
namespace FENDANIA.App.Models
{
    public enum InstalledAppObservedPresence
    {
        Present,
        OperationRetained,
        Ambiguous
    }
}
