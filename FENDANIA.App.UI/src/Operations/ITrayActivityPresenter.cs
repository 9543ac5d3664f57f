/*
 * Tray activity text that raises property-change notifications, with Begin and End calls keyed by
 * operation id.
 */
using System.ComponentModel;

namespace FENDANIA.App.UI.Operations;

public interface ITrayActivityPresenter : INotifyPropertyChanged
{
    string Text { get; }

    void Begin(Guid operationId, ForegroundOperationIntent intent);

    void End(Guid operationId);
}
