/*
 * Starts the app: with --self-test it runs the self-test and exits with code 0, or writes the
 * exception to the report file and exits with 1; otherwise it shows the main window.
 */
using System.Windows;
using System.IO;

namespace CalreZa;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Contains("--self-test")) { try { SelfTest.Run(e.Args); Shutdown(0); } catch (Exception ex) { File.WriteAllText(SelfTest.ReportPath(e.Args), ex.ToString()); Shutdown(1); } return; }
        // Marking the error handled keeps the app running after the message box.
        DispatcherUnhandledException += (_, a) => { System.Windows.MessageBox.Show("Không thể hoàn tất thao tác. " + a.Exception.Message, "OBVONIA"); a.Handled = true; };
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
    }
}
