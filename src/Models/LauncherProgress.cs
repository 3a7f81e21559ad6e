namespace VoxelLauncher.Models;

/// <summary>
/// Made by GameInstaller and shown by MainWindow.UpdateProgress. Percent runs from 0 to 100 and
/// is ignored while IsIndeterminate is set.
/// </summary>
public sealed record LauncherProgress(string Message, double Percent, bool IsIndeterminate);
