/*
 * The application start: App.xaml opens MainWindow. CorePath names the external capture core, which
 * ships beside the program.
 */
using System;
using System.IO;
using System.Windows;

namespace NexusPacketSniffer;

public partial class App : Application
{
    /// <summary>
    /// Full path of the capture core executable in the program's own folder; MainWindow starts
    /// captures with it and runs its clean-up mode on close.
    /// </summary>
    public static string CorePath { get; } = Path.Combine(AppContext.BaseDirectory, "NexusCaptureCore.exe");
}
