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
        var application = new Application();
        application.Run(new MainWindow());
    }
}
