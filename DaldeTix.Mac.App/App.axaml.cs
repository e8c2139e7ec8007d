/*
 * Sets up the desktop application by loading its XAML, giving the layout engine an Avalonia-based
 * text measurer, and creating one main window from the command-line arguments. When the platform
 * offers activation, files handed to the running app open as new tabs in that window. Menu
 * handlers pass About, Open and Close Tab to the main window and do nothing while it is unset.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using DaldeTix.Core.Word.Layout;
using DaldeTix.Mac.UI.Platform;

namespace DaldeTix.Mac.App
{
    public class App : Application
    {
        /// <summary>
        /// Assigned only under a classic desktop lifetime and stays null otherwise, so each handler
        /// checks it first.
        /// </summary>
        private MainWindow? _mainWindow;

        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
            // Word のレイアウトとキャレットを同じ Avalonia の計測で揃える
            LayoutEngine.TextMeasurer = new AvaloniaTextMeasurer();
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Args may be null, so an empty array is passed instead.
                _mainWindow = new MainWindow(desktop.Args ?? Array.Empty<string>());
                desktop.MainWindow = _mainWindow;

                // Without this optional feature, files reach the app only through the startup
                // arguments.
                if (TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime activatable)
                {
                    activatable.Activated += (_, e) =>
                    {
                        if (e is FileActivatedEventArgs fileActivated && _mainWindow != null)
                        {
                            var paths = fileActivated.Files.Select(item => item.TryGetLocalPath());
                            foreach (var path in paths)
                            {
                                // TryGetLocalPath can return null for items without a local path;
                                // those, and paths to missing files, are skipped.
                                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                                {
                                    // Each file opens in its own tab, so two activated files give
                                    // two tabs.
                                    _mainWindow.OpenFileInNewTab(path);
                                }
                            }
                        }
                    };
                }
            }

            base.OnFrameworkInitializationCompleted();
        }

        private async void OnAboutClick(object? sender, EventArgs e)
        {
            if (_mainWindow != null)
            {
                await MacDialogHelper.ShowMessageAsync(
                    _mainWindow,
                    "DaldeTix Suite v6.1",
                    "DaldeTix Suite v6.1 for macOS\nWPS Office 2 互換マルチタブスイート (.NET 10 + Avalonia UI)",
                    DialogButtonsKind.OK,
                    DialogIconKind.Info);
            }
        }

        private void OnMenuOpenClick(object? sender, EventArgs e)
        {
            _mainWindow?.TriggerOpenFilePicker();
        }

        private void OnMenuCloseTabClick(object? sender, EventArgs e)
        {
            _mainWindow?.TriggerCloseActiveTab();
        }
    }
}
