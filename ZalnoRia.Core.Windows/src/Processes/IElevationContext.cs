/*
 * Reports, through one read-only flag, whether the context is elevated.
 */
namespace ZalnoRia.Core.Windows.Processes;

public interface IElevationContext
{
    bool IsElevated { get; }
}
