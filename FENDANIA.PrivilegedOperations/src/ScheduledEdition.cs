/*
 * Which edition, installed or portable, a scheduled item belongs to; Installed is the default
 * value.
 */
namespace FENDANIA.PrivilegedOperations;

public enum ScheduledEdition
{
    Installed,
    Portable
}
