/*
 * Connects the game to Velopack on Windows and Linux outside store builds. RunStartupHooks must
 * run at process start so that install, update and uninstall hooks can end the process.
 * CheckForUpdatesAsync runs later against the live Main node. It queries the feed, then polls
 * until the lobby is free with no window visible, and asks the player in a dialog. If the player
 * agrees, it downloads with a cancellable progress dialog, saves the window, game and settings,
 * has Velopack apply the release after exit, and quits. A failed check is only logged; a failure
 * after the player accepts is also shown in a dialog.
 */
using System;
using System.Linq;
using Godot;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Terrain.Core;
using Terrain.Data;
using Terrain.Licensing;
using Velopack;
using Velopack.Sources;

namespace Terrain.Game;

/// <summary>Velopack app hooks plus startup and manual update checks. Windows and Linux.</summary>
public static class UpdateService
{
    /// <summary>
    /// Feed root that the SimpleWebSource reads release metadata from.
    /// </summary>
    public const string UPDATE_URL = "https://updates.example/updates";

    // Windows fires install/uninstall hooks before Environment.Exit. The C runtime exit DLLMain
    // waits for process threads, while native thread exit DLLMain calls into the already-terminating
    // managed runtime. Terminating the process directly keeps Velopack entirely off the managed
    // thread-exit unwind path and is reliable here.
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(nint process, uint exitCode);

    /// <summary>
    /// Store builds and other platforms skip every update path, so both public entry points return
    /// at once.
    /// </summary>
    private static bool IsEnabled => !DistributionInfo.IsStoreBuild
        && (OperatingSystem.IsWindows() || OperatingSystem.IsLinux());

    public static void RunStartupHooks()
    {
        if (!IsEnabled) return;
        try
        {
            // AutoApplyOnStartup false: pending updates are applied via installer restart on quit
            // (WaitExitThenApplyUpdates), because reflecting an unrelated assembly into a running
            // Godot app crashes it.
            var app = VelopackApp.Build().SetAutoApplyOnStartup(false);
            if (OperatingSystem.IsWindows())
            {
                // On Windows each fast callback terminates the process with exit code 0 instead of
                // returning, for the reason given above the TerminateProcess import.
                app.OnAfterInstallFastCallback(_ => { EndHookProcess(); })
                   .OnBeforeUpdateFastCallback(_ => { EndHookProcess(); })
                   .OnAfterUpdateFastCallback(_ => { EndHookProcess(); })
                   .OnBeforeUninstallFastCallback(_ => { EndHookProcess(); });
            }

            // Any exception from building or running the app is logged and swallowed, so the game
            // still starts without Velopack.
            app.Run();
        }
        catch (Exception e)
        {
            GD.PrintErr($"Velopack startup failed: {e.Message}");
        }
    }

    private static void EndHookProcess()
    {
        TerminateProcess(System.Diagnostics.Process.GetCurrentProcess().Handle, 0);
    }

    /// <summary>Background check; asks first, only prompts when free of match and modal windows.</summary>
    public static async Task CheckForUpdatesAsync(Main main)
    {
        if (!IsEnabled) return;
        UpdateManager manager;
        UpdateInfo? update;
        try
        {
            manager = new UpdateManager(new SimpleWebSource(UPDATE_URL));
            if (!manager.IsInstalled) return;  // dev run
            update = await manager.CheckForUpdatesAsync();
        }
        catch (Exception e)
        {
            GD.Print($"Update check failed: {e.Message}");
            return;
        }
        // A null result means the feed offers nothing newer than the installed release.
        if (update == null) return;
        GD.Print($"Update available: {update.TargetFullRelease.Version}");

        // wait for a moment where nothing modal is up and no match is running
        if (!await WaitForFreeLobby(main)) return;
        // A false result from either the wait or the prompt drops the update without downloading
        // anything.
        if (!await AskToInstall(main, update.TargetFullRelease.Version.ToString())) return;

        await DownloadAndRestart(main, manager, update);
    }

    private static async Task<bool> WaitForFreeLobby(Main main)
    {
        // Polls every half second while Main is alive and in the tree. Once Main is freed or
        // removed it returns false, so the caller quietly abandons the update.
        while (GodotObject.IsInstanceValid(main) && main.IsInsideTree())
        {
            var lobby = main.Lobby;
            // Free means the lobby is in the tree, or the license panel exists and is not busy; a
            // null panel makes the comparison false. Also, no Window anywhere under Main may be
            // visible, counting unowned descendants too.
            if (((lobby != null && lobby.IsInsideTree()) || main.LicensePanel?.Busy == false)
                && !main.FindChildren("*", "Window", true, false).OfType<Window>().Any(w => w.Visible))
                return true;
            await main.ToSignal(main.GetTree().CreateTimer(0.5), SceneTreeTimer.SignalName.Timeout);
        }
        return false;
    }

    private static Task<bool> AskToInstall(Main main, string version)
    {
        // The dialog's signal handlers complete this task, so the caller can await the player's
        // choice.
        var answer = new TaskCompletionSource<bool>();
        var dialog = new ConfirmationDialog
        {
            Title = Localization.T("update.title"),
            DialogText = Localization.T("update.available", version, GameInfo.Version),
            OkButtonText = Localization.T("update.install"),
            CancelButtonText = Localization.T("update.later"),
            Theme = main.UiTheme,
            Exclusive = true,
            DialogAutowrap = true,
        };
        void Answer(bool install)
        {
            // TrySetResult lets only the first of Confirmed or Canceled count, so the dialog is
            // freed exactly once.
            if (!answer.TrySetResult(install)) return;
            dialog.QueueFree();
        }
        dialog.Confirmed += () => Answer(true);
        dialog.Canceled += () => Answer(false);
        main.AddChild(dialog);
        dialog.PopupCentered(new Vector2I(520, 200));
        return answer.Task;
    }

    private static async Task DownloadAndRestart(Main main, UpdateManager manager, UpdateInfo update)
    {
        // Set once the download succeeds, so closing the progress dialog from then on no longer
        // cancels anything.
        var finished = false;
        using var cancel = new CancellationTokenSource();
        var progress = new AcceptDialog
        {
            Title = Localization.T("update.title"),
            DialogText = Localization.T("update.downloading", 0),
            OkButtonText = Localization.T("llm.cancel"),
            Theme = main.UiTheme,
            Exclusive = true
        };
        // Both the OK button, which is labelled as cancel, and closing the dialog request
        // cancellation.
        progress.Confirmed += () => { if (!finished) cancel.Cancel(); };
        progress.Canceled += () => { if (!finished) cancel.Cancel(); };
        main.AddChild(progress);
        progress.PopupCentered(new Vector2I(420, 140));
        try
        {
            // Each progress report is deferred to the main loop before it touches the dialog text.
            // The dialog is checked for validity because it may already be freed by then.
            await manager.DownloadUpdatesAsync(update, percent => Callable.From(() =>
            {
                if (GodotObject.IsInstanceValid(progress))
                    progress.DialogText = Localization.T("update.downloading", percent);
            }).CallDeferred(), cancel.Token);
            // A cancel that arrives just as the download finishes still aborts here, before
            // anything is saved.
            cancel.Token.ThrowIfCancellationRequested();
            finished = true;
            main.SaveWindow();
            main.Game?.SaveIfUnfinished();
            main.Lobby?.SaveSettings();

            // forward any startup extras unchanged: ApplyUpdatesAndRestart() re-runs the new
            // version as "Updated.exe --updated", dropping args the app was launched with.
            var restartArgs = OS.GetCmdlineUserArgs();
            // Arguments passed: not silent, restart after applying. For example, user args "-a b"
            // become ["--", "-a", "b"], and no user args give an empty array.
            manager.WaitExitThenApplyUpdates(update.TargetFullRelease, false, true,
                restartArgs.Length == 0 ? [] : ["--", ..restartArgs]);
            // Quitting lets the waiting updater apply the release and relaunch.
            main.GetTree().Quit();
        }
        catch (OperationCanceledException)
        {
            GD.Print("Update download cancelled");
            // A cancel only closes the progress dialog; nothing was saved at this point.
            progress.QueueFree();
        }
        catch (Exception e)
        {
            GD.PrintErr($"Update failed: {e}");
            progress.QueueFree();
            ShowFailure(main, e.Message);
        }
    }

    private static void ShowFailure(Main main, string reason)
    {
        var dialog = new AcceptDialog
        {
            Title = Localization.T("update.title"),
            DialogText = Localization.T("update.failed", reason),
            OkButtonText = Localization.T("about.close"),
            Theme = main.UiTheme,
            DialogAutowrap = true
        };
        // The failure dialog frees itself on either its button or close.
        dialog.Confirmed += dialog.QueueFree;
        dialog.Canceled += dialog.QueueFree;
        main.AddChild(dialog);
        dialog.PopupCentered(new Vector2I(520, 220));
    }
}
