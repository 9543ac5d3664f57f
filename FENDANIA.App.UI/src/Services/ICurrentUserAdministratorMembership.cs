/*
 * Reports through a method call whether the current user is an administrator.
 */
namespace FENDANIA.App.UI.Services;

public interface ICurrentUserAdministratorMembership
{
    bool IsAdministrator();
}
