/*
 * Creates an automatic update task registration, which is IDisposable.
 */
namespace FENDANIA.App.UI.Services;

public interface IAutomaticUpdateTaskRegistrationFactory
{
    IAutomaticUpdateTaskRegistration Create();
}
