using System.Linq;
using System.Windows;
namespace DaldeTix.Slide;
public partial class App: Application{protected override void OnStartup(StartupEventArgs e){base.OnStartup(e);new MainWindow(e.Args.FirstOrDefault()).Show();}}
