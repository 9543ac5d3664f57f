/*
 * Uninstall argument handling: unspecified, append or replace, with zero as Unspecified.
 */
namespace FENDANIA.Models.Shared.V1;

public enum UninstallArgumentMode
{
    Unspecified = 0,
    Append = 1,
    Replace = 2,
}
