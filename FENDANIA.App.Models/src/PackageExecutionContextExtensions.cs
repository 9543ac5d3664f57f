using FENDANIA.Models.Shared;

namespace FENDANIA.App.Models
{
    public static class PackageExecutionContextExtensions
    {
        /// <summary>
        /// Proves a pure snapshot is still the UI selection before a side effect.
        /// </summary>
        public static void ValidateSelection(
            this PackageExecutionContext execution,
            ISWInstallerViewModel installer)
        {
            // The context is checked on its own first, then against the view model, so a side
            // effect never runs on a stale or swapped package.
            execution.ValidateCurrent();
            // Reference identity is required for the installer; an equal but different object
            // still counts as a changed selection.
            if (installer.ExecutionContext != execution ||
                !ReferenceEquals(installer.SoftwareInstaller, execution.Package))
            {
                throw new PackageExecutionException(
                    "The selected package changed during execution.");
            }
        }
    }
}
