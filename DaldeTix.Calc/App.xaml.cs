/*
 * Shows the main window at startup, passing the first command-line argument or null.
 */
using System.Linq;
using System.Windows;

namespace DaldeTix.Calc;

public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        new MainWindow(e.Args.FirstOrDefault()).Show();
    }
}
