/*
 * Three enums for app operations: the kind of operation, its progress state, and the update-check
 * state of an app.
 */
namespace FENDANIA.App.Models;

public enum AppOperationKind
{
	Download,
	Install,
	Update,
	Uninstall,
	Modify,
	Repair,
	Delete,
	Terminate
}

public enum AppOperationState
{
	/// <summary>
	/// As the first member, None is the enum's default value.
	/// </summary>
	None,
	Queued,
	Preparing,
	Processing,
	ProgressChanged,
	Completed,
	Cancelled,
	NotCompleted,
	Warning,
	Error
}

public enum AppUpdateState
{
	NotChecked,
	Checking,
	UpToDate,
	MajorUpdateAvailable,
	MinorUpdateAvailable,
	Ignored,
	NoDefinitionAvailable,
	DefinitionError,
	IsInstalled,
	Submitted,
	SubmittedByMe
}
