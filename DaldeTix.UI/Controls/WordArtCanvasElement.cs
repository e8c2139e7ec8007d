/*
 * Shows a live WordArt preview. UpdatePreview copies the model's styling into a layout object,
 * uses placeholder text when the text is blank, lets a positive size override replace the model's
 * point size, and requests a redraw. OnRender measures the text in an extra-bold typeface at the
 * size converted to device-independent pixels. It then centres the padded text in the element and
 * hands drawing to the shared canvas renderer. The layout's X and Y are rewritten on every render,
 * so they follow the element's current size.
 */
using System;
using System.Windows;
using System.Windows.Media;
using DaldeTix.Core.Word;
using DaldeTix.Core.Word.Layout;

namespace DaldeTix.UI.Controls;

/// <summary>
/// プロパティパネル用のリアルタイムWordArtプレビュー要素。
/// </summary>
public sealed class WordArtCanvasElement : FrameworkElement
{
    public WordArtLayout? LayoutModel { get; private set; }

    public void UpdatePreview(WordWordArtModel model, double fontSizeOverridePt = 0)
    {
        double finalPt = fontSizeOverridePt > 0 ? fontSizeOverridePt : model.FontSizePt;
        LayoutModel = new WordArtLayout
        {
            Text = string.IsNullOrWhiteSpace(model.Text) ? "DaldeTix" : model.Text,
            Preset = model.Preset,
            FontSizePt = finalPt,
            FontFamily = model.FontFamily,
            FillColorHex = model.FillColorHex,
            OutlineColorHex = model.OutlineColorHex,
            OutlineThicknessPt = model.OutlineThicknessPt,
            HasShadow = model.HasShadow,
            Alignment = model.Alignment
        };
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        if (LayoutModel is null)
        {
            return;
        }

        // Before layout, or when the element is 10 units or smaller, a 200×60 area is assumed.
        double w = ActualWidth > 10 ? ActualWidth : 200;
        double h = ActualHeight > 10 ? ActualHeight : 60;
        // Converts points to device-independent pixels (72 per inch against 96), so 36 pt becomes
        // 48.
        double dipFont = LayoutModel.FontSizePt * (96.0 / 72.0);
        var typeface = new Typeface(new System.Windows.Media.FontFamily(string.IsNullOrWhiteSpace(LayoutModel.FontFamily) ? "Yu Gothic UI" : LayoutModel.FontFamily), FontStyles.Normal, FontWeights.ExtraBold, FontStretches.Normal);
        // The text is built only to measure it; this brush is not used to draw.
        var ft = new FormattedText(LayoutModel.Text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, dipFont, System.Windows.Media.Brushes.Black, 1.0);

        // With width 200 and text 100 wide, X = (200 − 116) / 2 = 42. Text wider than the element
        // clamps X to 0.
        LayoutModel.X = Math.Max(0, (w - (ft.Width + 16)) / 2); // Padding X=8 each side
        LayoutModel.Y = Math.Max(0, (h - (ft.Height + 12)) / 2); // Padding Y=6 each side

        DocumentPageCanvas.RenderWordArtCore(dc, LayoutModel);
    }
}
