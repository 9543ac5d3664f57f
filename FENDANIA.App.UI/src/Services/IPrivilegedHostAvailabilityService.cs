/*
 * Evaluates whether the privileged host is available and returns the result.
 */
using FENDANIA.PrivilegedOperations;

namespace FENDANIA.App.UI.Services;

public interface IPrivilegedHostAvailabilityService
{
    PrivilegedHostAvailabilityResult Evaluate();
}
