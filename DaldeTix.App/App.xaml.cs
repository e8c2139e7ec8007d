/*
 * Starts the application by opening a main window and passing it the command-line arguments, which
 * it treats as file paths to open.
 */
using System.Windows;

namespace DaldeTix.App
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var window = new MainWindow(e.Args);
            window.Show();
        }
    }
}
