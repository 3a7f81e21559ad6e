/*
 * Catches exceptions that escape UI-thread handlers, appends each with a round-trip timestamp to a
 * log file under local application data, tells the user, and marks the exception handled so the
 * application keeps running.
 */
using System.IO;
using System.Windows;

namespace VoxelLauncher;

public partial class App : Application
{
    public App()
    {
        DispatcherUnhandledException += HandleDispatcherException;
    }

    private static void HandleDispatcherException(
        object sender,
        System.Windows.Threading.DispatcherUnhandledExceptionEventArgs eventArgs)
    {
        // Logging is best effort: a failure to create the folder or write the file is swallowed,
        // so the message box and Handled still run.
        try
        {
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Voxel2");
            Directory.CreateDirectory(root);
            File.AppendAllText(
                Path.Combine(root, "launcher-error.log"),
                $"[{DateTimeOffset.Now:O}]{Environment.NewLine}" +
                $"{eventArgs.Exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
        }

        MessageBox.Show(
            "Voxel Launcher encountered a problem, but it has stayed open. Details were saved to " +
            "the Voxel2 launcher log.",
            "Voxel Launcher",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        eventArgs.Handled = true;
    }
}
