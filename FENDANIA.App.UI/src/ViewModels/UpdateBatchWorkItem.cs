using FENDANIA.App.Models;
using FENDANIA.App.UI.Operations;
using FENDANIA.App.UI.Services;
using FENDANIA.Models.Shared;

namespace FENDANIA.App.UI.ViewModels;

public abstract partial class UpdateAppsViewModelBase<TItem>
{
    /// <summary>
    /// One update group of a batch: the rows of one package, the first being the one installed,
    /// the stage the group is in and its prepared install.
    /// </summary>
    internal sealed class UpdateBatchWorkItem : IDisposable
    {
        private AppPackageApplyPreparation? _preparation;

        public UpdateBatchWorkItem(IEnumerable<TItem> items)
        {
            Items = items.ToList();
            // Kept so that a failure reports only an exception raised during this batch.
            PreviousExceptions = Items.Select(item => item.SWStatus.LastException).ToList();
        }

        public IReadOnlyList<TItem> Items { get; }

        /// <summary>
        /// Each row's last exception before the batch, in the order of <see cref="Items"/>.
        /// </summary>
        public IReadOnlyList<Exception?> PreviousExceptions { get; }

        public AppBatchStage Operation { get; private set; } = AppBatchStage.Fetch;

        public PrivilegeRequirement PreparedPrivilegeRequirement =>
            (_preparation ?? throw new InvalidOperationException("The update was not prepared before privilege resolution.")).PrivilegeRequirement;

        public void BeginStage(AppBatchStage stage) => Operation = stage;

        public void SetPreparation(AppPackageApplyPreparation preparation)
        {
            if (_preparation is not null)
                throw new InvalidOperationException("The update was prepared more than once.");
            _preparation = preparation;
        }

        /// <summary>
        /// Hands the preparation over once; Dispose then no longer releases it.
        /// </summary>
        public AppPackageApplyPreparation TakePreparation()
        {
            var preparation = _preparation ?? throw new InvalidOperationException("The update was not prepared before dispatch.");
            _preparation = null;
            return preparation;
        }

        public void Dispose() => _preparation?.Dispose();
    }
}

internal static class UpdateBatchWorkItemExtensions
{
    /// <summary>
    /// The row's update group for one package-installer batch: the row, then the other rows of its package.
    /// </summary>
    public static UpdateAppsViewModelBase<TItem>.UpdateBatchWorkItem PrepareWingetBatchInstall<TItem>(this TItem app, IEnumerable<TItem>? packageRows)
        where TItem : class, IUpdateSWInstallerViewModel, IAppRowViewModel
        => new([app, .. packageRows?.Where(row => !ReferenceEquals(row, app)) ?? Enumerable.Empty<TItem>()]);
}
