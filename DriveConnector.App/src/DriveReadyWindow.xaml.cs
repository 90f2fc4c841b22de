/*
 * Tells the user a drive connection is ready and lets them open it in the shell; Open reports true
 * and Close reports false as the dialog result.
 */
using System.IO;
using System.Windows;
using DriveConnector.Core;

namespace DriveConnector.App;

public partial class DriveReadyWindow : Window
{
    private readonly string _path;

    public DriveReadyWindow(S3ConnectionConfig connection)
    {
        InitializeComponent();
        string drive = connection.DriveLetter is { } letter ? letter + ":" : "no drive letter";
        DetailText.Text = connection.Name + " is connected (" + drive + ").";
        // Prefers the drive letter's root, but only if that volume exists right now; otherwise the
        // saved local root, or the default sync root when none is saved.
        _path = connection.DriveLetter is { } bound
            && Directory.Exists(bound + @":\")
            ? bound + @":\"
            : connection.LocalRootPath ?? PathMapper.DefaultSyncRoot(connection);
    }

    private void OpenClicked(object sender, RoutedEventArgs e)
    {
        if (Directory.Exists(_path))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = _path, UseShellExecute = true });
        DialogResult = true;
        Close();
    }

    private void CloseClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
