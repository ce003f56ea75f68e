/*
 * The host's start: one WPF application whose only main window creates the backends, the monitor
 * settings and the remote server.
 */
using System.Windows;

namespace FullSlideRemote.Host;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        // The PDF and media windows close with the main window.
        var application = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        application.Run(new MainWindow());
    }
}
