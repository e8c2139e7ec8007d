/*
 * A modal window that collects WordArt settings: the text, font, size, alignment, a shadow toggle
 * and one of twelve colour presets shown as clickable gallery tiles. The constructor sets default
 * control values, builds the tiles and only then turns on previews. From then on, each tile click
 * or option change rebuilds a WordWordArtModel from the current controls and redraws the live
 * preview. Insert stores a freshly built model in ResultModel and closes with DialogResult true.
 * Cancel closes with false and leaves ResultModel unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DaldeTix.Core.Models;
using DaldeTix.Core.Word;

namespace DaldeTix.UI.Controls;

public partial class WordArtDialog : Window
{
    /// <summary>
    /// Starts at the enum's default value until a tile is clicked, and is stored in the model's
    /// Preset even when no Presets entry matches it.
    /// </summary>
    private WordArtPresetKind _selectedPreset;
    private readonly List<Border> _tileBorders = new();
    /// <summary>
    /// Stays true while the constructor assigns defaults, so change events raised by those
    /// assignments do not build a model from half-set controls.
    /// </summary>
    private bool _isInitializing = true;

    /// <summary>
    /// Holds a blank default model until Insert is clicked, so callers should read it only after
    /// the dialog returns true.
    /// </summary>
    public WordWordArtModel ResultModel { get; private set; } = new WordWordArtModel();

    public WordArtDialog(string initialText = "DaldeTix")
    {
        InitializeComponent();

        WindowBoundsHelper.FitToWorkArea(this, 680, 540);

        // Blank or whitespace-only input falls back to the default text.
        TextInputBox.Text = string.IsNullOrWhiteSpace(initialText) ? "DaldeTix" : initialText;
        FontCombo.SelectedIndex = 0;
        SizeCombo.SelectedIndex = 3;
        AlignCombo.SelectedIndex = 1;

        BuildGalleryTiles();

        // This must be cleared before the first RefreshPreview, which otherwise returns at once.
        _isInitializing = false;
        RefreshPreview();

        // Selecting and focusing are deferred to Loaded, so typing at once replaces the initial
        // text.
        Loaded += (_, _) =>
        {
            TextInputBox.SelectAll();
            TextInputBox.Focus();
        };
    }

    private void BuildGalleryTiles()
    {
        // Both collections are cleared together so that a rebuild neither duplicates tiles nor
        // leaves stale borders for UpdateTileSelection to style.
        GalleryGrid.Children.Clear();
        _tileBorders.Clear();

        foreach (var meta in Presets)
        {
            var previewCanvas = new WordArtCanvasElement { Height = 38 };
            // Each tile renders the same sample text at 17pt with a shadow, so the tiles differ
            // only in preset and colours.
            previewCanvas.UpdatePreview(new WordWordArtModel
            {
                Text = "Aaあ",
                Preset = meta.Preset,
                FontSizePt = 17,
                FillColorHex = meta.FillHex,
                OutlineColorHex = meta.OutlineHex,
                HasShadow = true
            }, 17);

            var labelPanel = new StackPanel { Orientation = Orientation.Vertical };
            labelPanel.Children.Add(previewCanvas);
            labelPanel.Children.Add(new TextBlock
            {
                Text = meta.Label,
                FontSize = 10.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(55, 65, 81)),
                Margin = new Thickness(0, 2, 0, 0)
            });

            // Tag carries the preset so UpdateTileSelection can match each border to the current
            // selection.
            var tile = new Border
            {
                Tag = meta.Preset,
                Child = labelPanel,
                Margin = new Thickness(4),
                Padding = new Thickness(6, 5, 6, 5),
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1.5),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = System.Windows.Media.Brushes.White
            };
            // The handler captures this iteration's meta. It stores the preset, restyles all
            // tiles, then redraws the preview.
            tile.MouseLeftButtonDown += (_, _) =>
            {
                _selectedPreset = meta.Preset;
                UpdateTileSelection();
                RefreshPreview();
            };
            _tileBorders.Add(tile);
            GalleryGrid.Children.Add(tile);
        }

        // Highlights the tile for the starting preset, if one matches.
        UpdateTileSelection();
    }

    private void UpdateTileSelection()
    {
        var accent = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(24, 90, 189));
        var accentSoft = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 246, 255));
        var normalBorder = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 232, 240));

        foreach (var border in _tileBorders)
        {
            // A border whose Tag is not a preset is always drawn unselected.
            var isSelected = border.Tag is WordArtPresetKind p && p == _selectedPreset;
            border.BorderBrush = isSelected ? accent : normalBorder;
            border.BorderThickness = new Thickness(isSelected ? 2.2 : 1.0);
            border.Background = isSelected ? accentSoft : System.Windows.Media.Brushes.White;
        }
    }

    private void OnOptionChanged(object? sender, EventArgs e)
    {
        if (_isInitializing) return;
        RefreshPreview();
    }

    private WordWordArtModel BuildModelFromUi()
    {
        // If the selection has no entry, the colours come from the first preset.
        var preset = Array.Find(Presets, m => m.Preset == _selectedPreset) ?? Presets[0];

        var fontName = (FontCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Yu Gothic UI";
        var sizeStr = (SizeCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "32";
        // A failed parse leaves 0, which the next line replaces with 32, as does any negative
        // value; for example "abc" gives 0 and then 32.
        double.TryParse(sizeStr, NumberStyles.Any, CultureInfo.InvariantCulture, out var sizePt);
        if (sizePt <= 0) sizePt = 32;

        var alignStr = (AlignCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Center";
        // A failed parse leaves the enum's default value.
        Enum.TryParse<TextAlignmentKind>(alignStr, out var alignment);

        // Blank text becomes "WordArt". White_Classic gets a 2.0pt outline and every other preset
        // gets 1.4pt.
        return new WordWordArtModel
        {
            Text = !string.IsNullOrWhiteSpace(TextInputBox.Text) ? TextInputBox.Text : "WordArt",
            Preset = _selectedPreset,
            FontFamily = fontName,
            FontSizePt = sizePt,
            FillColorHex = preset.FillHex,
            OutlineColorHex = preset.OutlineHex,
            OutlineThicknessPt = _selectedPreset == WordArtPresetKind.White_Classic ? 2.0 : 1.4,
            HasShadow = ShadowCheck.IsChecked == true,
            Alignment = alignment
        };
    }

    private void RefreshPreview()
    {
        // Also returns if the named preview canvas is not yet available.
        if (_isInitializing || LivePreviewCanvas == null) return;

        var model = BuildModelFromUi();
        // Caps only the preview scale. A 72pt model previews at 36 and a 24pt model at 24, while
        // the model keeps its full size.
        var ptScale = Math.Min(36.0, model.FontSizePt);
        LivePreviewCanvas.UpdatePreview(model, ptScale);
    }

    private void OnInsertClick(object sender, RoutedEventArgs e)
    {
        // The model is rebuilt here rather than reusing the last preview, so it reflects the
        // controls at the moment of the click.
        ResultModel = BuildModelFromUi();
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private sealed record PresetMeta(
        WordArtPresetKind Preset,
        string Label,
        string FillHex,
        string OutlineHex);

    /// <summary>
    /// The array order sets the gallery tile order, and the first entry doubles as the colour
    /// fallback.
    /// </summary>
    private static readonly PresetMeta[] Presets =
    {
        new(WordArtPresetKind.Rainbow, "レインボー", "2563EB", "1E3A8A"),
        new(WordArtPresetKind.Gold, "ゴールド立体", "F59E0B", "78350F"),
        new(WordArtPresetKind.NeonBlue, "ネオンブルー", "38BDF8", "0EA5E9"),
        new(WordArtPresetKind.ArchCurve, "アーチ曲線", "3B82F6", "1E3A8A"),
        new(WordArtPresetKind.SilverOutline, "シルバー枠", "CBD5E1", "334155"),
        new(WordArtPresetKind.Sunset, "サンセット", "F97316", "991B1B"),
        new(WordArtPresetKind.Emerald, "エメラルド", "10B981", "064E3B"),
        new(WordArtPresetKind.RoyalPurple, "ロイヤル紫", "9333EA", "3B0764"),
        new(WordArtPresetKind.White_Classic, "白抜クラシック", "FFFFFF", "1E40AF"),
        new(WordArtPresetKind.Black_Outline, "ブラック立体", "0F172A", "CBD5E1"),
        new(WordArtPresetKind.Sakura, "サクラピンク", "F472B6", "831843"),
        new(WordArtPresetKind.OceanWave, "オーシャン波", "0284C7", "0F766E")
    };
}
