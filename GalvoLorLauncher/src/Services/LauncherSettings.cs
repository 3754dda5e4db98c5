/*
 * Holds the launcher's user-editable configuration as mutable properties with starting defaults;
 * SettingsView copies several of them into its controls and writes edits back before AppState.Save
 * persists them.
 */
using System.Text.Json;

namespace GalvoLor.Launcher.Services;

public sealed class LauncherSettings
{
    public string ServerUrl { get; set; } = "http://localhost:5280";
    public string LibraryRoot { get; set; } = "";
    public string? LastEmail { get; set; }
    public string Language { get; set; } = "";
    public Dictionary<string, string> Channels { get; set; } = new();
    public Dictionary<string, string> InstallDirs { get; set; } = new();
    public int ParallelDownloads { get; set; } = 4;
    public int DownloadLimitMbps { get; set; }
    public bool AutoSaveBackup { get; set; } = true;
    public bool ControllerMode { get; set; }
}
