/*
 * A toolbar button shows a bold label over a colored bar and, when clicked, toggles a dropdown of
 * color swatches. The dropdown is built the first time it is needed. Each swatch and the "none"
 * button go through SelectHex, which sets SelectedColorHex, closes the popup and raises
 * ColorSelected. Any change to SelectedColorHex, whether from a swatch or from outside code, runs
 * the property callback that repaints the bar through UpdateSwatch.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace DaldeTix.UI.Controls;

/// <summary>
/// ドロップダウン付き色ボタン。Wordスタイルのカラーピッカー。
/// </summary>
public sealed class ColorPickerButton : Button
{
    /// <summary>
    /// Stays null until the first click; EnsurePopup creates it once and every later click reuses
    /// the same instance.
    /// </summary>
    private Popup? _popup;
    private readonly System.Windows.Controls.Border _indicatorBar;
    private readonly TextBlock _labelBlock;

    /// <summary>
    /// The callback does not run for the default "000000", so the bar's initial black comes from
    /// the constructor, not from UpdateSwatch.
    /// </summary>
    public static readonly DependencyProperty SelectedColorHexProperty =
        DependencyProperty.Register(
            nameof(SelectedColorHex),
            typeof(string),
            typeof(ColorPickerButton),
            new PropertyMetadata("000000", OnSelectedColorChanged));

    /// <summary>
    /// The callback does not run for the default either, so the constructor copies LabelText into
    /// the text block itself.
    /// </summary>
    public static readonly DependencyProperty LabelTextProperty =
        DependencyProperty.Register(
            nameof(LabelText),
            typeof(string),
            typeof(ColorPickerButton),
            new PropertyMetadata("A", OnLabelChanged));

    public string SelectedColorHex
    {
        get => (string)GetValue(SelectedColorHexProperty);
        set => SetValue(SelectedColorHexProperty, value);
    }

    public string LabelText
    {
        get => (string)GetValue(LabelTextProperty);
        set => SetValue(LabelTextProperty, value);
    }

    /// <summary>
    /// Raised only from SelectHex, so it fires for picks made in the popup and not when
    /// SelectedColorHex is set from code. The argument is the hex without '#', or an empty string
    /// for the "none" choice.
    /// </summary>
    public event EventHandler<string>? ColorSelected;

    public ColorPickerButton()
    {
        Padding = new Thickness(6, 3, 6, 3);
        Margin = new Thickness(1, 0, 1, 0);
        Background = Brushes.Transparent;
        BorderThickness = new Thickness(0);
        Cursor = System.Windows.Input.Cursors.Hand;

        _labelBlock = new TextBlock
        {
            Text = LabelText,
            FontWeight = FontWeights.Bold,
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        _indicatorBar = new System.Windows.Controls.Border
        {
            Height = 3.5,
            Width = 18,
            CornerRadius = new CornerRadius(1),
            Margin = new Thickness(0, 1, 0, 0),
            Background = Brushes.Black
        };

        var iconStack = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        iconStack.Children.Add(_labelBlock);
        iconStack.Children.Add(_indicatorBar);

        // ラベル + 下線インジケーター + ▾
        var inner = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };

        inner.Children.Add(iconStack);
        inner.Children.Add(new TextBlock
        {
            Text = " ▾",
            FontSize = 9,
            Foreground = Brushes.Gray,
            VerticalAlignment = VerticalAlignment.Center
        });

        Content = inner;

        // Each click toggles the popup, so a second click on the button closes it again.
        Click += OnButtonClick;
    }

    private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ColorPickerButton btn)
            btn.UpdateSwatch();
    }

    private static void OnLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // A null new value falls back to "A", the same text as the property default.
        if (d is ColorPickerButton btn)
            btn._labelBlock.Text = e.NewValue?.ToString() ?? "A";
    }

    private void UpdateSwatch()
    {
        // Surrounding spaces and any leading '#' are removed, so " #4472C4" becomes "4472C4"
        // before it is checked and parsed.
        var raw = (SelectedColorHex ?? string.Empty).Trim().TrimStart('#');
        // Empty input, which includes the value sent by the "none" button, or "Transparent" in any
        // case, shows a hollow bar with a light gray outline instead of a fill.
        if (string.IsNullOrEmpty(raw) || raw.Equals("Transparent", StringComparison.OrdinalIgnoreCase))
        {
            _indicatorBar.Background = Brushes.Transparent;
            _indicatorBar.BorderBrush = Brushes.LightGray;
            _indicatorBar.BorderThickness = new Thickness(1);
            return;
        }
        try
        {
            // The '#' is added back for the WPF converter, so "4472C4" parses as "#4472C4". Text
            // it cannot read throws, the catch ignores it, and the bar keeps its previous look.
            var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#" + raw);
            _indicatorBar.Background = new SolidColorBrush(color);
            // Setting the thickness to zero hides the gray outline left over from the transparent
            // branch; BorderBrush itself is not reset.
            _indicatorBar.BorderThickness = new Thickness(0);
        }
        catch { /* 読めない場合は表示を変えない */ }
    }

    private void OnButtonClick(object sender, RoutedEventArgs e)
    {
        EnsurePopup();
        // The popup is created with StaysOpen false, so it also closes by itself when the user
        // clicks outside it.
        _popup!.IsOpen = !_popup.IsOpen;
    }

    private void EnsurePopup()
    {
        if (_popup is not null) return;

        var stack = new StackPanel { Margin = new Thickness(8) };

        // ── テーマの色 ─────────────────────────────
        stack.Children.Add(new TextBlock
        {
            Text = "テーマの色",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 4)
        });

        // Ten columns lay the 40 theme colors out as four rows in the order the array lists them.
        var themeGrid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 10 };
        foreach (var hex in ThemeHexColors)
            themeGrid.Children.Add(CreateColorCell(hex));

        stack.Children.Add(themeGrid);

        // ── 標準の色 ───────────────────────────────
        stack.Children.Add(new TextBlock
        {
            Text = "標準の色",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 8, 0, 4)
        });

        // The ten standard colors fill exactly one row.
        var stdGrid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 10 };
        foreach (var hex in StandardHexColors)
            stdGrid.Children.Add(CreateColorCell(hex));

        stack.Children.Add(stdGrid);

        // ── なし ───────────────────────────────────
        var noneBtn = new System.Windows.Controls.Button
        {
            Content = "色なし / 自動",
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(6, 4, 6, 4),
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(243, 244, 246)),
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(209, 213, 219)),
            BorderThickness = new Thickness(1)
        };
        // The empty string goes through the same path as a swatch and reaches UpdateSwatch's
        // transparent branch.
        noneBtn.Click += (_, _) => SelectHex(string.Empty);
        stack.Children.Add(noneBtn);

        _popup = new Popup
        {
            PlacementTarget = this,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            Child = new System.Windows.Controls.Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(209, 213, 219)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Child = stack
            }
        };
    }

    private System.Windows.Controls.Button CreateColorCell(string hex)
    {
        // No try block is used here, so each hex passed in must parse; only the constant arrays
        // supply it.
        var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#" + hex);

        var btn = new System.Windows.Controls.Button
        {
            Width = 18,
            Height = 18,
            Margin = new Thickness(1.5),
            Background = new SolidColorBrush(color),
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200)),
            BorderThickness = new Thickness(0.8),
            ToolTip = "#" + hex,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // Each lambda captures its own hex, so every cell reports the color it displays.
        btn.Click += (_, _) => SelectHex(hex);
        return btn;
    }

    private void SelectHex(string hex)
    {
        // Setting the property runs the repaint callback before the popup closes. If the value is
        // unchanged the callback does not run, but the event below is still raised.
        SelectedColorHex = hex;
        if (_popup is not null)
            _popup.IsOpen = false;
        ColorSelected?.Invoke(this, hex);
    }

    /// <summary>
    /// Listed row by row, ten entries per row, to match the ten-column grid.
    /// </summary>
    private static readonly string[] ThemeHexColors =
    {
        // 行1
        "FFFFFF", "000000", "E7E6E6", "44546A", "4472C4", "ED7D31", "A5A5A5", "FFC000", "5B9BD5", "70AD47",
        // 行2
        "F2F2F2", "7F7F7F", "D0CECE", "D6DCE4", "D9E2F3", "FCE4D6", "EDEDED", "FFF2CC", "DDEBF7", "E2EFDA",
        // 行3
        "D9D9D9", "595959", "AEAAAA", "ACB9CA", "B4C6E7", "F8CBAD", "DBDBDB", "FFE699", "BDD7EE", "C6E0B4",
        // 行4: 濃い
        "BFBFBF", "3F3F3F", "757070", "8497B0", "8EAADB", "F4B183", "C9C9C9", "FFD966", "9BC2E6", "A9D08E"
    };

    private static readonly string[] StandardHexColors =
    {
        "C00000", "FF0000", "FFC000", "FFFF00", "92D050",
        "00B050", "00B0F0", "0070C0", "002060", "7030A0"
    };
}
