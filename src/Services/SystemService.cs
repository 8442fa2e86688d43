/*
 * Checks administrator rights and turns run-at-logon on or off by creating or deleting a Task
 * Scheduler task named by the settings' TaskName. Each method opens its own TaskService. Failures
 * are logged and reported as false or an error tuple instead of being thrown.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32.TaskScheduler;
using HDDAlert.Models;
using Serilog;

namespace HDDAlert.Services;

public class SystemService
{
    private readonly UnifiedSettings _settings;

    public SystemService(UnifiedSettings settings)
    {
        try
        {
            // Only the null check can throw here; the rethrow passes the ArgumentNullException to
            // the caller after it is logged.
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error in SystemService constructor.");
            throw;
        }
    }

    public bool IsUserAdministrator()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            // Reflects the current process token, so under UAC a non-elevated process reports
            // false even for a member of Administrators.
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error checking administrator rights.");
            return false;
        }
    }

    public bool CheckRunOnStartup()
    {
        try
        {
            using var taskService = new TaskService();
            // Only the presence of a task with this name is checked, not whether it is enabled or
            // points at this executable.
            return taskService.GetTask(_settings.TaskName) != null;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error checking the startup scheduled task.");
            return false;
        }
    }

    /// <summary>
    /// All work runs synchronously; the returned task is already completed, carrying (true, null)
    /// on success or (false, the exception message) on failure.
    /// </summary>
    public Task<(bool Success, string? Error)> ConfigureStartupTaskAsync(bool enable)
    {
        try
        {
            var exePath = Process.GetCurrentProcess().MainModule?.FileName
                ?? throw new InvalidOperationException("Executable path not found.");

            if (enable)
            {
                CreateStartupTask(exePath);
            }
            else
            {
                DeleteStartupTask();
            }

            return System.Threading.Tasks.Task.FromResult<(bool, string?)>((true, null));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error configuring the startup scheduled task.");
            return System.Threading.Tasks.Task.FromResult<(bool, string?)>((false, ex.Message));
        }
    }

    private void CreateStartupTask(string exePath)
    {
        using var taskService = new TaskService();

        // An existing task with the same name is removed first, so the new definition replaces it
        // completely.
        if (taskService.GetTask(_settings.TaskName) != null)
        {
            taskService.RootFolder.DeleteTask(_settings.TaskName, false);
        }

        var taskDefinition = taskService.NewTask();
        taskDefinition.RegistrationInfo.Description = "Starts HDD Alert on user logon";
        taskDefinition.Triggers.Add(new LogonTrigger());
        // Pass the executable's folder as the working directory so relative path
        // resolution matches a manual launch.
        taskDefinition.Actions.Add(new ExecAction(exePath, string.Empty, Path.GetDirectoryName(exePath)));

        // Highest run level starts the process with the user's full token when the account has
        // administrator rights.
        taskDefinition.Principal.RunLevel = TaskRunLevel.Highest;
        taskDefinition.Settings.DisallowStartIfOnBatteries = false;
        taskDefinition.Settings.StopIfGoingOnBatteries = false;
        // TimeSpan.Zero removes the execution time limit. The two battery flags let the task start
        // and keep running while the machine is on battery power.
        taskDefinition.Settings.ExecutionTimeLimit = TimeSpan.Zero;

        // Registered for the current user with an interactive token and no password, so the task
        // runs only in that user's logged-on session.
        taskService.RootFolder.RegisterTaskDefinition(
            _settings.TaskName,
            taskDefinition,
            TaskCreation.CreateOrUpdate,
            WindowsIdentity.GetCurrent().Name,
            null,
            TaskLogonType.InteractiveToken);
    }

    private void DeleteStartupTask()
    {
        using var taskService = new TaskService();
        if (taskService.GetTask(_settings.TaskName) != null)
        {
            taskService.RootFolder.DeleteTask(_settings.TaskName, false);
        }
    }
}
