/*
 * A modal window lets the user type text, pick one of twelve style presets from a tile gallery,
 * and set font, size, alignment and shadow, then hands the choices back as a WordWordArtModel. The
 * constructor builds the gallery tiles, then clears _isInitializing and draws the first preview;
 * until then the option change handlers do nothing. Each tile click or option change rebuilds a
 * model from the current controls and redraws the live preview. Insert stores that model in
 * ResultModel and closes with true, while Cancel closes with false and leaves ResultModel at its
 * default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Input;
using DaldeTix.Core.Models;
using DaldeTix.Core.Word;
using DaldeTix.Mac.UI.Platform;

namespace DaldeTix.Mac.UI.Controls;

public partial class WordArtDialog : Window
{
    /// <summary>
    /// Pairs a preset kind with its gallery label and the fill and outline hex colors copied into
    /// the model; the hex strings carry no leading '#'.
    /// </summary>
    private sealed record PresetMeta(WordArtPresetKind Preset, string Label, string FillHex, string OutlineHex);

    /// <summary>
    /// Gallery tiles appear in this array's order, and BuildModelFromUi falls back to its first
    /// entry when the selected kind has no entry here.
    /// </summary>
    private static readonly PresetMeta[] Presets = new[]
    {
        new PresetMeta(WordArtPresetKind.Rainbow, "レインボー", "2563EB", "1E3A8A"),
        new PresetMeta(WordArtPresetKind.GoldGradient, "ゴールド立体", "F59E0B", "78350F"),
        new PresetMeta(WordArtPresetKind.NeonBlue, "ネオンブルー", "38BDF8", "0EA5E9"),
        new PresetMeta(WordArtPresetKind.ArchDeep, "アーチ曲線", "3B82F6", "1E3A8A"),
        new PresetMeta(WordArtPresetKind.SilverBox, "シルバー枠", "CBD5E1", "334155"),
        new PresetMeta(WordArtPresetKind.SunsetOrange, "サンセット", "F97316", "991B1B"),
        new PresetMeta(WordArtPresetKind.EmeraldEllipse, "エメラルド", "10B981", "064E3B"),
        new PresetMeta(WordArtPresetKind.RoyalPurple, "ロイヤル紫", "9333EA", "3B0764"),
        new PresetMeta(WordArtPresetKind.HollowWhite, "白抜クラシック", "FFFFFF", "1E40AF"),
        new PresetMeta(WordArtPresetKind.BlackEmboss, "ブラック立体", "0F172A", "CBD5E1"),
        new PresetMeta(WordArtPresetKind.SakuraPink, "サクラピンク", "F472B6", "831843"),
        new PresetMeta(WordArtPresetKind.OceanWave, "オーシャン波", "0284C7", "0F766E")
    };

    private readonly List<Border> _tileBorders = [];
    /// <summary>
    /// Stays true while the constructor fills controls, so change events raised during XAML loading
    /// or by setting initial values do not refresh a half-built preview.
    /// </summary>
    private bool _isInitializing = true;

    /// <summary>
    /// Only OnInsertClick replaces this empty default, so callers should check the dialog's close
    /// result before reading it.
    /// </summary>
    public WordWordArtModel ResultModel { get; private set; } = new();

    /// <summary>
    /// Starts on Rainbow, the first preset, so the first tile is highlighted when the gallery is
    /// built.
    /// </summary>
    private WordArtPresetKind _selectedPreset = WordArtPresetKind.Rainbow;

    public WordArtDialog()
        : this("DaldeTix")
    {
    }

    public WordArtDialog(string initialText)
    {
        InitializeComponent();

        DaldeTix.Mac.UI.Platform.MacDialogHelper.FitToWorkArea(this, 680, 540);
        // Null or whitespace-only initial text falls back to the same default text as the
        // parameterless constructor.
        TextInputBox.Text = string.IsNullOrWhiteSpace(initialText) ? "DaldeTix" : initialText;

        BuildGalleryTiles();

        _isInitializing = false;
        RefreshPreview();

        // Selecting and focusing in Opened lets typing replace the whole initial text once the
        // window is shown.
        Opened += (_, _) =>
        {
            TextInputBox.SelectAll();
            TextInputBox.Focus();
        };
    }


    private void BuildGalleryTiles()
    {
        // Clearing both first keeps the grid children and _tileBorders in step if the gallery is
        // rebuilt.
        GalleryGrid.Children.Clear();
        _tileBorders.Clear();

        foreach (var meta in Presets)
        {
            // Each tile renders a fixed sample string at 17 pt with the preset's colors and a
            // shadow, independent of the user's text and options.
            var tilePreview = new WordArtCanvasElement
            {
                Height = 38
            };
            
            // Render actual sample for this style card
            tilePreview.UpdatePreview(new WordWordArtModel
            {
                Text = "Aaあ",
                Preset = meta.Preset,
                FontSizePt = 17,
                FillColorHex = meta.FillHex,
                OutlineColorHex = meta.OutlineHex,
                HasShadow = true
            }, 17);

            var stackPanel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Vertical };
            stackPanel.Children.Add(tilePreview);
            stackPanel.Children.Add(new TextBlock
            {
                Text = meta.Label,
                FontSize = 10.5,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(55, 65, 81)),
                Margin = new Avalonia.Thickness(0, 2, 0, 0)
            });

            var tileBorder = new Border
            {
                Tag = meta.Preset,
                Child = stackPanel,
                Margin = new Avalonia.Thickness(4),
                Padding = new Avalonia.Thickness(6, 5),
                CornerRadius = new Avalonia.CornerRadius(6),
                BorderThickness = new Avalonia.Thickness(1.5),
                Cursor = new Cursor(StandardCursorType.Hand),
                Background = Brushes.White
            };

            // The lambda captures this iteration's meta, so each tile selects its own preset, then
            // restyles all tiles and redraws the preview.
            tileBorder.PointerPressed += (_, _) =>
            {
                _selectedPreset = meta.Preset;
                UpdateTileSelection();
                RefreshPreview();
            };

            _tileBorders.Add(tileBorder);
            GalleryGrid.Children.Add(tileBorder);
        }

        UpdateTileSelection();
    }

    private void UpdateTileSelection()
    {
        var activeBorderBrush = new SolidColorBrush(Color.FromRgb(24, 90, 189));   // Accent blue
        var activeBgBrush = new SolidColorBrush(Color.FromRgb(239, 246, 255));     // Light accent bg
        var inactiveBorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240));
        
        foreach (var border in _tileBorders)
        {
            // Tiles are matched by the preset kind stored in Tag, not by their position in the
            // list.
            bool isActive = border.Tag is WordArtPresetKind kind && kind == _selectedPreset;
            border.BorderBrush = isActive ? activeBorderBrush : inactiveBorderBrush;
            border.BorderThickness = new Avalonia.Thickness(isActive ? 2.2 : 1.0);
            border.Background = isActive ? activeBgBrush : Brushes.White;
        }
    }

    private void OnOptionTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (!_isInitializing) RefreshPreview();
    }

    private void OnOptionSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_isInitializing) RefreshPreview();
    }

    private void OnOptionCheckChanged(object? sender, RoutedEventArgs e)
    {
        if (!_isInitializing) RefreshPreview();
    }

    private WordWordArtModel BuildModelFromUi()
    {
        // Find preset meta by current selection
        var meta = Array.Find(Presets, p => p.Preset == _selectedPreset);
        // PresetMeta is a reference-type record, so Array.Find returns null when no entry matches.
        if (meta == null) meta = Presets[0];

        string font = (FontCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Hiragino Sans";
        // Sizes are parsed with invariant culture, so "48" gives 48 regardless of locale; no
        // selection or unparsable text gives 32.
        double size = double.TryParse((SizeCombo.SelectedItem as ComboBoxItem)?.Content?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out double s) ? s : 32;
        string align = (AlignCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Center";

        // If the Tag text names no TextAlignmentKind member, TryParse leaves textAlign at the
        // enum's default value.
        Enum.TryParse(align, out TextAlignmentKind textAlign);

        // Blank text becomes "WordArt", and HollowWhite gets a 2.0 pt outline instead of the 1.4
        // pt used by every other preset.
        return new WordWordArtModel
        {
            Text = string.IsNullOrWhiteSpace(TextInputBox.Text) ? "WordArt" : TextInputBox.Text,
            Preset = _selectedPreset,
            FontFamily = font,
            FontSizePt = size,
            FillColorHex = meta.FillHex,
            OutlineColorHex = meta.OutlineHex,
            OutlineThicknessPt = _selectedPreset == WordArtPresetKind.HollowWhite ? 2.0 : 1.4,
            HasShadow = ShadowCheck.IsChecked ?? false,
            Alignment = textAlign
        };
    }


    private void RefreshPreview()
    {
        // The null check covers calls made before the XAML-bound preview control exists.
        if (_isInitializing || LivePreviewCanvas == null) return;

        var model = BuildModelFromUi();
        // Cap the font size for the preview box
        double previewPt = Math.Min(36, model.FontSizePt);
        // The cap affects only the preview: a 72 pt choice draws at 36 pt and a 24 pt choice at 24
        // pt, while the model keeps its full size.
        LivePreviewCanvas.UpdatePreview(model, previewPt);
    }

    private void OnInsertClick(object? sender, RoutedEventArgs e)
    {
        // The model is rebuilt from the controls at click time rather than reused from the last
        // preview.
        ResultModel = BuildModelFromUi();
        Close(true);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }
}
