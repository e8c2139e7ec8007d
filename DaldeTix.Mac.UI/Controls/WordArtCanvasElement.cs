/*
 * Builds a WordArt layout from a model, then on each render measures the text, centres the layout
 * in the control's bounds and hands drawing to the shared page renderer.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using DaldeTix.Core.Word.Layout;
using DaldeTix.Core.Word;
using DaldeTix.Mac.UI.Platform;

namespace DaldeTix.Mac.UI.Controls
{
    public sealed class WordArtCanvasElement : Control
    {
        private WordArtLayout? _layout;

        public WordArtLayout? LayoutModel => _layout;

        public void UpdatePreview(WordWordArtModel model, double fontSizeOverridePt = 0)
        {
            // An override of zero or less falls back to the model's own size.
            double sz = fontSizeOverridePt > 0 ? fontSizeOverridePt : model.FontSizePt;
            // Each call replaces the layout, and blank text gets placeholder text so there is
            // always something to preview.
            _layout = new WordArtLayout
            {
                Text = string.IsNullOrWhiteSpace(model.Text) ? "DaldeTix" : model.Text,
                Preset = model.Preset,
                FontSizePt = sz,
                FontFamily = model.FontFamily,
                FillColorHex = model.FillColorHex,
                OutlineColorHex = model.OutlineColorHex,
                OutlineThicknessPt = model.OutlineThicknessPt,
                HasShadow = model.HasShadow,
                Alignment = model.Alignment
            };
            this.InvalidateVisual();
        }

        public override void Render(DrawingContext dc)
        {
            base.Render(dc);
            if (_layout == null) return;

            // Bounds of 10 or less use a 200×60 fallback.
            double w = this.Bounds.Width > 10 ? this.Bounds.Width : 200.0;
            double h = this.Bounds.Height > 10 ? this.Bounds.Height : 60.0;

            // Converts points to pixels at 96/72, so 36pt becomes 48px.
            double pfs = _layout.FontSizePt * 1.3333333333333333;
            var testTf = MacFontResolver.CreateTypeface(_layout.FontFamily, FontStyle.Normal, FontWeight.Bold);
            var testFt = new FormattedText(_layout.Text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, testTf, pfs, Brushes.Black);

            // Centres the text within padding of 16 horizontally and 12 vertically, clamped at 0.
            // For example, w=200 and width 104 give (200−120)/2=40. This mutates the layout
            // exposed by LayoutModel.
            _layout.X = Math.Max(0, (w - (testFt.Width + 16)) / 2.0);
            _layout.Y = Math.Max(0, (h - (testFt.Height + 12)) / 2.0);

            DocumentPageCanvas.RenderWordArtCore(dc, _layout);
        }
    }
}
