using System;
using Avalonia;

namespace DaldeTix.Mac.App
{
    internal static class Program
    {
        // スイートの起動点: コマンドライン引数のファイルは MainWindow がタブで開く。
        [STAThread]
        public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .LogToTrace();
    }
}
