namespace FENDANIA.App.Models;

/// <summary>
/// Represents the current state of an app or package
/// </summary>
public enum SWPackageStatus
{
	/// <summary>
	/// There was an error
	/// </summary>
	Error = -1,

	/// <summary>
	/// Warning
	/// </summary>
	Warning = 0,

	/// <summary>
	/// Uses the value 1, between Warning and the update states.
	/// </summary>
	RestartRequired = 1,

	/// <summary>
	/// There is a major update available
	/// </summary>
	MajorUpdateAvailable = 2,

	/// <summary>
	/// There is a minor update available
	/// </summary>
	MinorUpdateAvailable = 3,

	/// <summary>
	/// The operation was cancelled
	/// </summary>
	Cancelled = 4,

	/// <summary>
	/// The operation was not completed
	/// </summary>
	NotCompleted = 5,

	/// <summary>
	/// The operation was completed
	/// </summary>
	Completed = 6,

	/// <summary>
	/// The operation is being prepared
	/// </summary>
	Preparing = 7,

	/// <summary>
	/// The operation is being processed
	/// </summary>
	Processing = 8,

	/// <summary>
	/// Progress changed
	/// </summary>
	ProgressChanged = 9,

	/// <summary>
	/// Queued
	/// </summary>
	Queued = 10,

	/// <summary>
	/// Checking for update
	/// </summary>
	CheckingForUpdate = 11,

	/// <summary>
	/// Up to date
	/// </summary>
	UpToDate = 12,

	/// <summary>
	/// There was an server error (checking for updates)
	/// </summary>
	HasServerError = 13,

	/// <summary>
	/// Is installed
	/// </summary>
	IsInstalled = 14,

	/// <summary>
	/// Submitted
	/// </summary>
	Submitted = 15,

	/// <summary>
	/// Submitted by me
	/// </summary>
	SubmittedByMe = 16,

	/// <summary>
	/// Ignored
	/// </summary>
	Ignored = 17,

	/// <summary>
	/// There was no server definition available
	/// </summary>
	NoDefinitionAvailable = 18,

	/// <summary>
	/// Not yet checked
	/// </summary>
	NotChecked = 19
}
