/*
 * Describes a scheduled task's folder, name, principal SID, logon type and run levels.
 */
using Microsoft.Win32.TaskScheduler;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// As a record, instances compare by value; CurrentRunLevel may be null, ReleasedRunLevel cannot.
/// </summary>
public sealed record AutomaticUpdateTaskAuthority(
    string FolderPath,
    string TaskName,
    string PrincipalUserSid,
    TaskLogonType LogonType,
    TaskRunLevel? CurrentRunLevel,
    TaskRunLevel ReleasedRunLevel);
