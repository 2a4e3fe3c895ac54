/*
 * Checks the command-line arguments, then runs a WPF application and returns its exit code.
 */
using System;
using System.Windows;

namespace UsbFriends;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        var directConnect = args.Length == 2 && args[0] == "--connect" && args[1] == "--direct";
        // Only no arguments, --connect, or --connect --direct are accepted; anything else returns
        // 2 before a window opens.
        if (args.Length != 0 && !(args.Length == 1 && args[0] == "--connect") && !directConnect)
        {
            return 2;
        }

        var application = new Application();
        var window = new MainWindow(directConnect);
        return application.Run(window);
    }
}
