/*
 * Tells a player whose window is minimized that their turn has begun: the window title carries the
 * message and the window asks the desktop for attention, so the task bar entry flashes. The title
 * comes back once the window has the focus again. Count and LastText keep what was sent, and
 * PretendMinimized lets a smoke run act as if the window were minimized.
 */
using Godot;
using Terrain.Core;

namespace Terrain.Game;

public static class TurnNotifier
{
    /// <summary>How many turn notifications were sent in this run.</summary>
    public static int Count { get; private set; }

    /// <summary>The text of the last notification, empty before the first.</summary>
    public static string LastText { get; private set; } = "";

    /// <summary>Treats the window as minimized whatever its real mode (smoke runs).</summary>
    public static bool PretendMinimized { get; set; }

    /// <summary>The window title to give back on focus, null while no message is shown.</summary>
    private static string? _title;

    /// <summary>
    /// A human player's turn or planning begins. Only a minimized window is told; a player who
    /// watches the screen sees the toast and hears the gong anyway.
    /// </summary>
    public static void TurnStarted(SceneTree tree, string player, string phase)
    {
        Window window = tree.Root;
        if (!PretendMinimized && window.Mode != Window.ModeEnum.Minimized) return;
        LastText = Localization.T("notify.turn", player, phase);
        Count++;
        // Only the first message of a series keeps the real title; later ones replace the text.
        if (_title == null)
        {
            _title = window.Title;
            window.FocusEntered += Restore;
        }
        window.Title = LastText;
        window.RequestAttention();

        void Restore()
        {
            window.FocusEntered -= Restore;
            window.Title = _title;
            _title = null;
        }
    }
}
