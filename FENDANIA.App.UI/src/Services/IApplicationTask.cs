/*
 * Wraps one Windows Task Scheduler task for an AppTaskDefinition, exposing its folder, name,
 * executable and arguments, with get, save and delete operations.
 */
using Microsoft.Win32.TaskScheduler;
using FENDANIA.App.Models;

namespace FENDANIA.App.UI.Services;

public interface IApplicationTask : IDisposable
{
    AppTaskDefinition AppTask { get; set; }
    Microsoft.Win32.TaskScheduler.Task? Task { get; }
    string TaskExecArguments { get; }
    string TaskExePath { get; }
    string TaskFolderPath { get; }
    string TaskName { get; }

    void DeleteTask();

    void GetTask();

    bool SaveTask();

    bool MapAppTaskDefinition();
}
