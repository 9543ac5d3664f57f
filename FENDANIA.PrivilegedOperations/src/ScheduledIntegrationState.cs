/*
 * States a scheduled integration registration can be in, with NotRegistered as the default value.
 */
namespace FENDANIA.PrivilegedOperations;

public enum ScheduledIntegrationState
{
    NotRegistered,
    Valid,
    Moved,
    Unknown,
    Missing
}
