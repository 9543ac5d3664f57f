/*
 * Disposable store for the automatic update task definition that exposes its authority and offers
 * load, save and delete.
 */
using FENDANIA.App.Models;

namespace FENDANIA.App.UI.Services;

public interface IAutomaticUpdateTaskStore : IDisposable
{
    AutomaticUpdateTaskAuthority Authority { get; }

    AutomaticUpdateTaskLoadResult Load();

    void Save(AppTaskDefinition definition);

    void Delete();
}
