/*
 * Builds the app's modal dialogs and file pickers from Avalonia controls, finding each one's owner
 * through the top-level of a given visual. The message and prompt dialogs are Window objects built
 * in code. Their button and key handlers write a local result variable captured by closure and
 * then close the window, and the awaited ShowDialog returns that variable once it has closed. File
 * pickers go through the top-level's StorageProvider, with filter tuples turned into
 * FilePickerFileType entries by BuildFileTypes and picked items converted to local paths.
 * FitToWorkArea stands apart and only sizes a window, deferring the screen check until the window
 * opens.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DaldeTix.Mac.UI.Platform;

/// <summary>
/// macOS 向けダイアログヘルパー。
/// </summary>
public static class MacDialogHelper
{
    /// <summary>
    /// ウィンドウのデフォルトサイズを画面の作業領域に収まるよう調整し、
    /// 表示後にも再クランプする。
    /// </summary>
    public static void FitToWorkArea(Window window, double desiredWidth, double desiredHeight)
    {
        // The desired size is set up front so the window opens with it, and it is clamped only
        // afterwards.
        window.Width = desiredWidth;
        window.Height = desiredHeight;
        // The screen is looked up in Opened because the window's screen is known only once it is
        // shown, and if no screen is found the desired size is left as it is.
        window.Opened += (_, _) =>
        {
            var screen = window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary;
            if (screen == null)
            {
                return;
            }

            double scale = screen.Scaling > 0 ? screen.Scaling : 1.0;
            // The work area is divided by scaling and 24 units are taken off, with floors of 480
            // by 360. For example, a work area 2880 wide at scale 2 gives a maximum width of 1440
            // - 24 = 1416.
            double maxWidth = System.Math.Max(480, screen.WorkingArea.Width / scale - 24);
            double maxHeight = System.Math.Max(360, screen.WorkingArea.Height / scale - 24);
            window.Width = System.Math.Min(desiredWidth, maxWidth);
            window.Height = System.Math.Min(desiredHeight, maxHeight);
        };
    }

    /// <summary>OK / はい/いいえ / はい/いいえ/キャンセル のメッセージダイアログを表示する。</summary>
    public static async Task<DialogResultKind> ShowMessageAsync(
        Visual ownerVisual,
        string title,
        string message,
        DialogButtonsKind buttons = DialogButtonsKind.Ok,
        DialogIconKind icon = DialogIconKind.Info)
    {
        // まだウィンドウに接続されていないコントロール (読み込み中のタブ) からはメインウィンドウに出す
        var win = TopLevel.GetTopLevel(ownerVisual) as Window
            ?? (Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        // In this case nothing is shown, and Ok dialogs report Ok while every other button set
        // reports No.
        if (win == null)
        {
            // ownerVisual からウィンドウが取得できない場合のフォールバック
            return buttons == DialogButtonsKind.Ok ? DialogResultKind.Ok : DialogResultKind.No;
        }

        // The result stays None unless a button or Escape sets it, so closing the dialog any other
        // way returns None.
        DialogResultKind result = DialogResultKind.None;
        var dialog = new Window
        {
            Title = title,
            Width = 420,
            MinHeight = 160,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brushes.White,
        };

        // The glyph and the colour are chosen from the same icon kind, and any kind not listed
        // gets the "i" glyph and the last colour.
        string iconGlyph = icon switch
        {
            DialogIconKind.Error => "✕",
            DialogIconKind.Warning => "!",
            DialogIconKind.Question => "?",
            _ => "i",
        };
        string iconColor = icon switch
        {
            DialogIconKind.Error => "#DC2626",
            DialogIconKind.Warning => "#D97706",
            DialogIconKind.Question => "#185ABD",
            _ => "#0F766E",
        };

        var panel = new StackPanel { Margin = new Thickness(18), Spacing = 14 };

        // LastChildFill gives the message block the width left over after the docked icon, so the
        // text wraps within the dialog's fixed 420 width.
        var body = new DockPanel { LastChildFill = true };
        var iconCircle = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(16),
            Background = Brush.Parse(iconColor),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 12, 0),
            Child = new TextBlock
            {
                Text = iconGlyph,
                Foreground = Brushes.White,
                FontWeight = FontWeight.Bold,
                FontSize = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        DockPanel.SetDock(iconCircle, Dock.Left);
        body.Children.Add(iconCircle);
        body.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Foreground = Brush.Parse("#1F2937"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        panel.Children.Add(body);

        var btnRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
        };

        // Buttons are appended to btnRow in call order, so the primary button, added last, ends up
        // rightmost. Each click stores its kind in the captured result before closing the dialog.
        void AddButton(string label, DialogResultKind kind, bool primary = false)
        {
            var btn = new Button
            {
                Content = label,
                MinWidth = 80,
                Padding = new Thickness(14, 6),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Background = primary ? Brush.Parse("#185ABD") : Brush.Parse("#F3F4F6"),
                Foreground = primary ? Brushes.White : Brush.Parse("#1F2937"),
                BorderBrush = primary ? Brushes.Transparent : Brush.Parse("#D1D5DB"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
            };
            btn.Click += (_, _) =>
            {
                result = kind;
                dialog.Close();
            };
            btnRow.Children.Add(btn);
        }

        // Any value other than Ok, OkCancel and YesNo falls through to the Cancel/No/Yes set.
        if (buttons == DialogButtonsKind.Ok)
        {
            AddButton("OK", DialogResultKind.Ok, primary: true);
        }
        else if (buttons == DialogButtonsKind.OkCancel)
        {
            AddButton("キャンセル", DialogResultKind.Cancel);
            AddButton("OK", DialogResultKind.Ok, primary: true);
        }
        else if (buttons == DialogButtonsKind.YesNo)
        {
            AddButton("いいえ", DialogResultKind.No);
            AddButton("はい", DialogResultKind.Yes, primary: true);
        }
        else
        {
            AddButton("キャンセル", DialogResultKind.Cancel);
            AddButton("いいえ", DialogResultKind.No);
            AddButton("はい", DialogResultKind.Yes, primary: true);
        }

        panel.Children.Add(btnRow);
        dialog.Content = panel;

        dialog.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                // Escape gives Cancel only where a Cancel button exists, and for Ok and YesNo it
                // gives None.
                result = buttons is DialogButtonsKind.YesNoCancel or DialogButtonsKind.OkCancel ? DialogResultKind.Cancel : DialogResultKind.None;
                dialog.Close();
            }
        };

        // ShowDialog completes when the dialog closes, after a handler has already set result.
        await dialog.ShowDialog(win);
        return result;
    }

    /// <summary>単一行テキスト入力プロンプトを表示する。キャンセル時は null を返す。</summary>
    public static async Task<string?> ShowPromptAsync(Visual ownerVisual, string title, string label, string defaultVal)
    {
        // Unlike ShowMessageAsync, there is no main-window fallback here, and without a window the
        // default value is returned as though it had been accepted.
        var win = TopLevel.GetTopLevel(ownerVisual) as Window;
        if (win == null)
        {
            return defaultVal;
        }

        // The result stays null for Cancel, Escape or any other close, which is how callers tell a
        // cancel from an accepted empty string.
        string? result = null;
        var dialog = new Window
        {
            Title = title,
            Width = 390,
            Height = 165,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brushes.White,
        };

        var panel = new StackPanel { Margin = new Thickness(16), Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = label, FontSize = 12.5, Foreground = Brush.Parse("#1F2937") });

        var tb = new TextBox { Text = defaultVal, Height = 30 };
        panel.Children.Add(tb);

        var btnRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
        };

        var cancelBtn = new Button { Content = "キャンセル", MinWidth = 76, Padding = new Thickness(10, 5) };
        var okBtn = new Button
        {
            Content = "OK",
            MinWidth = 76,
            Padding = new Thickness(10, 5),
            Background = Brush.Parse("#185ABD"),
            Foreground = Brushes.White,
        };
        cancelBtn.Click += (_, _) => dialog.Close();
        okBtn.Click += (_, _) =>
        {
            // The text is read at click time, so whatever the box holds is returned, including an
            // empty string.
            result = tb.Text;
            dialog.Close();
        };
        btnRow.Children.Add(cancelBtn);
        btnRow.Children.Add(okBtn);
        panel.Children.Add(btnRow);

        dialog.Content = panel;
        // Return accepts and Escape cancels, matching the OK and Cancel buttons.
        dialog.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Return)
            {
                result = tb.Text;
                dialog.Close();
            }
            else if (e.Key == Key.Escape)
            {
                dialog.Close();
            }
        };

        // Focus and select-all wait until Opened, when the box is in a live window, so that typing
        // replaces the default value.
        dialog.Opened += (_, _) =>
        {
            tb.Focus();
            tb.SelectAll();
        };

        await dialog.ShowDialog(win);
        return result;
    }

    /// <summary>ファイルを開くダイアログ（複数選択対応）。選択されたパス一覧を返す。</summary>
    public static async Task<IReadOnlyList<string>> OpenFilesAsync(
        Visual ownerVisual,
        string title,
        bool allowMultiple,
        params (string Label, string[] Patterns)[] filters)
    {
        // Without a storage provider, an empty list is returned rather than null.
        var sp = TopLevel.GetTopLevel(ownerVisual)?.StorageProvider;
        if (sp == null)
        {
            return System.Array.Empty<string>();
        }

        var options = new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = allowMultiple,
            FileTypeFilter = BuildFileTypes(filters),
        };

        var files = await sp.OpenFilePickerAsync(options);
        // Picked items that have no local path are dropped, so the list can be shorter than the
        // selection.
        return files.Select(f => f.TryGetLocalPath()).Where(p => !string.IsNullOrEmpty(p)).ToList()!;
    }

    /// <summary>ファイル保存先ダイアログ。キャンセル時は null を返す。</summary>
    public static async Task<string?> SaveFileAsync(
        Visual ownerVisual,
        string title,
        string suggestedFileName,
        string defaultExtension,
        params (string Label, string[] Patterns)[] filters)
    {
        var sp = TopLevel.GetTopLevel(ownerVisual)?.StorageProvider;
        if (sp == null)
        {
            return null;
        }

        var options = new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedFileName,
            DefaultExtension = defaultExtension,
            FileTypeChoices = BuildFileTypes(filters),
        };

        var file = await sp.SaveFilePickerAsync(options);
        // Null covers both a cancelled picker and a chosen item that has no local path.
        return file?.TryGetLocalPath();
    }

    /// <summary>
    /// Each pattern is normalised to "*.ext" form, so "pdf" and ".pdf" both become "*.pdf" and
    /// "*.pdf" is kept as it is.
    /// </summary>
    private static List<FilePickerFileType> BuildFileTypes((string Label, string[] Patterns)[] filters)
    {
        var types = new List<FilePickerFileType>();
        foreach (var (label, patterns) in filters)
        {
            types.Add(new FilePickerFileType(label)
            {
                Patterns = patterns.Select(e => e.StartsWith("*.", System.StringComparison.Ordinal) ? e : "*." + e.TrimStart('.')).ToArray(),
            });
        }

        // The All entry always comes last, so the list is never empty even when no filters are
        // passed.
        types.Add(FilePickerFileTypes.All);
        return types;
    }
}
