using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
namespace ZalnoRia.Core.Windows.IO;

/// <summary>
/// Represents an improved <see cref="FileSystemWatcher"/> that prevents multiple events per single change.
/// </summary>
[DefaultEvent(nameof(Changed))]
public class FileSystemWatcherEx : FileSystemWatcher, IDisposable
{
	/// <summary>
	/// Occurs when a file or directory is changed.
	/// </summary>
	public new event FileSystemEventHandler? Changed;

	/// <summary>
	/// Occurs when a file or directory is created.
	/// </summary>
	public new event FileSystemEventHandler? Created;

	/// <summary>
	/// Occurs when a file or directory is deleted.
	/// </summary>
	public new event FileSystemEventHandler? Deleted;

	/// <summary>
	/// Occurs when a file or directory is renamed.
	/// </summary>
	public new event RenamedEventHandler? Renamed;

	/// <summary>
	/// Gets or sets a boolean indicating whether events that occured during a small interval must be considered as a single event. This allows filtering duplicated events. The default value is true.
	/// Note that this setting only affects events raised by the <see cref="FileSystemWatcherEx"/> class.
	/// </summary>
	[DefaultValue(true)]
	public bool FilterRecentEvents { get; set; } = true;

	/// <summary>
	/// When true, each event first waits until the file can be opened exclusively, polling every
	/// 500 ms up to 60 times (about 30 seconds).
	/// </summary>
	[DefaultValue(true)]
	public bool WaitExclusiveFileAccess { get; set; } = true;

	/// <summary>
	/// Represents the time used to wait for an event to be considered as a new event. Defaults to 200ms.
	/// </summary>
	[DefaultValue(200)]
	public int Interval { get; set; } = 200;

	/// <summary>
	/// Initializes a new instance of the <see cref="FileSystemWatcherEx"/> class.
	/// </summary>
	public FileSystemWatcherEx() : base()
	{
		InitializeMembers();
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="FileSystemWatcherEx"/> class.
	/// </summary>
	/// <param name="path">The directory to watch.</param>
	public FileSystemWatcherEx(string path) : base(path)
	{
		InitializeMembers();
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="FileSystemWatcherEx"/> class.
	/// </summary>
	/// <param name="path">The directory to watch.</param>
	/// <param name="filter">The files to watch.</param>
	public FileSystemWatcherEx(string path, string filter) : base(path, filter)
	{
		InitializeMembers();
	}
	#region raise events

	/// <summary>
	/// Raises the <see cref="Changed"/> event.
	/// </summary>
	/// <param name="e">A <see cref="FileSystemEventArgs"/> that contains the event data.</param>
	protected virtual void OnChanged(FileSystemEventArgs e)
	{
		Changed?.Invoke(this, e);
	}

	/// <summary>
	/// Raises the <see cref="Created"/> event.
	/// </summary>
	/// <param name="e">A <see cref="FileSystemEventArgs"/> that contains the event data.</param>
	protected virtual void OnCreated(FileSystemEventArgs e)
	{
		Created?.Invoke(this, e);
	}

	/// <summary>
	/// Raises the <see cref="Deleted"/> event.
	/// </summary>
	/// <param name="e">A <see cref="FileSystemEventArgs"/> that contains the event data.</param>
	protected virtual void OnDeleted(FileSystemEventArgs e)
	{
		Deleted?.Invoke(this, e);
	}

	/// <summary>
	/// Raises the <see cref="Renamed"/> event.
	/// </summary>
	/// <param name="e">A <see cref="RenamedEventArgs"/> that contains the event data.</param>
	protected virtual void OnRenamed(RenamedEventArgs e)
	{
		Renamed?.Invoke(this, e);
	}
	#endregion

	private void InitializeMembers()
	{
		// Raises the buffer to 16384 bytes so bursts of changes are less likely to overflow and be
		// lost.
		InternalBufferSize = 16384;
		FilterRecentEvents = true;
		// The base events are routed through private handlers that filter them before the new
		// public events of the same name are raised.
		base.Created += OnCreated;
		base.Changed += OnChanged;
		base.Deleted += OnDeleted;
		base.Renamed += OnRenamed;
	}

	/// <summary>
	/// Holds the last time seen per change type and path; entries are never removed, so it grows
	/// with every distinct path.
	/// </summary>
	private readonly Dictionary<string, DateTime> _lastFileEvent = [];

	private async Task<bool> HasAnotherFileEventOccuredRecently(string fileName, WatcherChangeTypes changeType)
	{
		if (!FilterRecentEvents)
		{
			return false;
		}

		// The lock wait comes before the timestamp check, so a duplicate is judged by the time
		// after the wait, not when the event arrived.
		if (WaitExclusiveFileAccess)
		{
			int count = 0;
			do
			{
				if (!IsFileLocked(fileName))
					break;
				count++;
				await Task.Delay(500);
			} while (count < 60);
		}

		// The key combines change type and path, so a Created and a Changed for the same file are
		// never merged.
		string key = $"{changeType}:{fileName}";
		DateTime now = DateTime.UtcNow;
		lock (_lastFileEvent)
		{
			if (_lastFileEvent.TryGetValue(key, out DateTime lastEventTime))
			{
				// Only an event within Interval milliseconds of the last one is suppressed; e.g. with
				// 200, events 150 ms apart collapse and 250 ms apart both pass.
				if ((now - lastEventTime).TotalMilliseconds < Interval)
				{
					return true;
				}
			}

			// The stored time is updated only for events that pass, so a steady stream under Interval
			// still lets one through each Interval.
			_lastFileEvent[key] = now;
			return false;
		}
	}

	/// <summary>
	/// async void is needed to fit the event handler signature; an exception thrown here cannot be
	/// caught by whoever raised the event.
	/// </summary>
	private async void OnChanged(object sender, FileSystemEventArgs e)
	{
		{
			if (!await HasAnotherFileEventOccuredRecently(e.FullPath, e.ChangeType))
			{
				OnChanged(e);
			}
		}
	}

	private async void OnCreated(object sender, FileSystemEventArgs e)
	{
		{
			if (!await HasAnotherFileEventOccuredRecently(e.FullPath, e.ChangeType))
			{
				OnCreated(e);
			}
		}
	}

	private async void OnDeleted(object sender, FileSystemEventArgs e)
	{
		{
			if (!await HasAnotherFileEventOccuredRecently(e.FullPath, e.ChangeType))
			{
				OnDeleted(e);
			}
		}
	}

	private async void OnRenamed(object sender, RenamedEventArgs e)
	{
		{
			// Renames are keyed by the old path, so renames from the same old name within Interval
			// are merged.
			if (!await HasAnotherFileEventOccuredRecently(e.OldFullPath, e.ChangeType))
			{
				OnRenamed(e);
			}
		}
	}

	/// <summary>
	/// Releases the resources used by this <see cref="FileSystemWatcherEx"/> instance.
	/// </summary>
	public new void Dispose()
	{
		// The handlers are detached before the base is disposed so no filtered event is raised on
		// a disposed watcher.
		base.Created -= OnCreated;
		base.Changed -= OnChanged;
		base.Deleted -= OnDeleted;
		base.Renamed -= OnRenamed;
		base.Dispose();

		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// Reports locked only on IOException when opening with no sharing; a missing file or denied
	/// access counts as not locked.
	/// </summary>
	public bool IsFileLocked(string filePath)
		{
			try
			{
				// Check if the file exists before attempting to open it.
				// While IOException usually covers this, explicit check is good practice.
				if (!File.Exists(filePath))
				{
					// If the file doesn't exist, it can't be locked by another process.
					return false;
				}

				// Attempt to open the file with read access and exclusive sharing.
				// If another process has an exclusive lock, this will throw an IOException.
				using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
				{
					// If we reach here, the file was successfully opened for exclusive read access,
					// meaning it was not locked by another process at the time of the check.
					// The FileStream will be automatically closed and disposed when exiting the 'using' block.
					stream.Close();
				}
			}
			catch (UnauthorizedAccessException)
			{
				// This exception occurs if the current process does not have permission
				// to access the file. This usually implies it's not locked by *another* process,
				// but lacks basic permissions.
				return false; // File not locked *by another process* in the traditional sense
			}
			catch (IOException)
			{
				// This is the most common exception indicating the file is locked.
				// It means another process currently has an open handle with exclusive access
				// or otherwise prevents the file from being opened in the requested mode.
				return true; // File is locked
			}

			// If no exceptions were thrown, the file was not locked by another process *at the moment of this check*.
			// There's still a slight chance of a race condition where another process locks it
			// immediately after this check but before this method returns.
			return false; // File is not locked
		}
}
