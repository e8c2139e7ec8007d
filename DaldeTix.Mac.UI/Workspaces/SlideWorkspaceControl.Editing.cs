/*
 * Builds the on-canvas visuals for slide shapes and handles the editing commands for slides and
 * shapes. BuildShapeInnerVisual turns a shape model into one visual, and in the editable case its
 * text box writes changes straight back into the model. ShowSelection and DrawSelectionAdorner
 * restyle the existing Border wrappers, whose Tag holds their model, and add resize handles
 * without rebuilding the canvas. A full RenderMainSlide and RebuildThumbnails waits until the
 * pointer is released or focus is lost. Each command changes _presentation, CurrentSlide or
 * _selectedShape, sets _isModified, then calls RefreshAll and NotifyStateChanged, in that order.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using DaldeTix.Core.Models;
using DaldeTix.Core.PowerPoint;
using DaldeTix.Core.Word;
using DaldeTix.Mac.UI.Controls;
using DaldeTix.Mac.UI.Platform;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DaldeTix.Mac.UI.Workspaces;

public partial class SlideWorkspaceControl : UserControl, IDocumentWorkspace
{
    /// <summary>
    /// The first matching kind wins: image data, then a table, then a WordArt preset, then a vector
    /// shape with its text. A shape with both image data and text shows only the image.
    /// </summary>
    private Control BuildShapeInnerVisual(SlideShapeModel model, bool editable)
    {
        // 画像
        if (model.ImageData is { Length: > 0 })
        {
            // If the bitmap fails to decode, the exception is swallowed and the shape falls
            // through to the table, WordArt and vector branches.
            try { using var ms = new MemoryStream(model.ImageData); return new Avalonia.Controls.Image { Source = new Bitmap(ms), Stretch = Stretch.Fill }; } catch { }
        }

        // 表
        if (model.Table is { Rows.Count: > 0 })
        {
            var grid = new Grid { Background = Brushes.White };
            for (int r = 0; r < model.Table.Rows.Count; r++) grid.RowDefinitions.Add(new RowDefinition());
            // The column count is the longest row, and at least 1. For rows of 3 and 2 cells there
            // are 3 columns, and the second row's third column stays empty.
            int maxCols = Math.Max(1, model.Table.Rows.Max(r => r.Count));
            for (int c = 0; c < maxCols; c++) grid.ColumnDefinitions.Add(new ColumnDefinition());
            for (int r = 0; r < model.Table.Rows.Count; r++)
            {
                for (int c = 0; c < model.Table.Rows[r].Count; c++)
                {
                    // Row 0 is drawn as a header, with a grey-blue background and bold text. Every
                    // other row is white and normal weight.
                    var cell = new Border
                    {
                        BorderBrush = new SolidColorBrush(Color.FromRgb(148, 163, 184)), BorderThickness = new Thickness(0.8),
                        Background = r == 0 ? new SolidColorBrush(Color.FromRgb(226, 232, 240)) : Brushes.White, Padding = new Thickness(4),
                        Child = new TextBlock { Text = model.Table.Rows[r][c], FontSize = 13, FontWeight = r == 0 ? FontWeight.Bold : FontWeight.Normal, VerticalAlignment = VerticalAlignment.Center }
                    };
                    Grid.SetRow(cell, r); Grid.SetColumn(cell, c);
                    grid.Children.Add(cell);
                }
            }
            return grid;
        }

        // WordArt
        if (model.WordArtPreset is { } preset)
        {
            var waControl = new WordArtCanvasElement();
            // With no outline colour the outline defaults to "1E3A8A". The outline thickness is
            // 2pt for Wave3D and 1.4pt for every other preset.
            var waModel = new WordWordArtModel
            {
                Text = model.Text, Preset = preset, FontSizePt = model.FontSizePt, FontFamily = model.FontFamily,
                FillColorHex = model.TextColorHex, OutlineColorHex = string.IsNullOrEmpty(model.OutlineColorHex) ? "1E3A8A" : model.OutlineColorHex,
                OutlineThicknessPt = (model.WordArtPreset == WordArtPresetKind.Wave3D ? 2d : 1.4d), HasShadow = model.WordArtHasShadow, Alignment = model.Alignment
            };
            waControl.UpdatePreview(waModel);
            return waControl;
        }

        // ベクタ図形およびテキスト
        var baseGrid = new Grid();
        // A TextBox shape gets no vector layer, so only the text sits in the grid.
        if (model.ShapeKind != ShapeKind.TextBox)
        {
            var vector = CreateVectorShape(model.ShapeKind);
            // "Transparent" is matched case-insensitively. Any other string goes through
            // ConvertBrush, with SteelBlue as the fallback.
            vector.Fill = model.FillColorHex.Equals("Transparent", StringComparison.OrdinalIgnoreCase) ? Brushes.Transparent : ConvertBrush(model.FillColorHex, Brushes.SteelBlue);
            vector.Stroke = !string.IsNullOrEmpty(model.OutlineColorHex) ? ConvertBrush(model.OutlineColorHex, Brushes.White) : Brushes.Transparent;
            // The stroke is at least 1 even when OutlineWidthPt is 0. It is still invisible when
            // the outline colour is empty, because the brush is then Transparent.
            vector.StrokeThickness = Math.Max(1, model.OutlineWidthPt);
            baseGrid.Children.Add(vector);
        }

        if (editable)
        {
            // Any alignment other than Left or Right, including unknown values, is drawn centred.
            var textBox = new TextBox
            {
                Text = model.Text, FontSize = model.FontSizePt, FontWeight = model.IsBold ? FontWeight.Bold : FontWeight.Normal,
                Foreground = ConvertBrush(model.TextColorHex, Brushes.Black), Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, VerticalContentAlignment = VerticalAlignment.Center,
                TextAlignment = model.Alignment switch { TextAlignmentKind.Left => TextAlignment.Left, TextAlignmentKind.Right => TextAlignment.Right, _ => TextAlignment.Center }
            };
            textBox.TextChanged += (_, _) =>
            {
                if (model.Text == (textBox.Text ?? string.Empty)) return; // 遅れて届く初期化時の通知は編集ではない
                model.Text = textBox.Text ?? string.Empty; _isModified = true;
                // The first shape on the slide feeds the slide title, using only its first line.
                // For example, "Intro\nDetails" sets the title to "Intro".
                if (model == CurrentSlide.Shapes.FirstOrDefault()) CurrentSlide.Title = model.Text.Split('\n')[0];
                NotifyStateChanged();
            };
            textBox.GotFocus += (_, _) => { if (_selectedShape != model) { _selectedShape = model; SyncControlsFromSlide(); ShowSelection(); } }; // 文字欄がクリックを受け取るので、そのフォーカスで図形を選ぶ
            // Thumbnails are rebuilt once when editing ends, not on every keystroke.
            textBox.LostFocus += (_, _) => RebuildThumbnails();
            baseGrid.Children.Add(textBox);
        }
        else if (!string.IsNullOrEmpty(model.Text))
        {
            // Read-only text is added only when it is non-empty, and it is centred both ways
            // inside the shape.
            baseGrid.Children.Add(new TextBlock { Text = model.Text, FontSize = model.FontSizePt, FontWeight = model.IsBold ? FontWeight.Bold : FontWeight.Normal, Foreground = ConvertBrush(model.TextColorHex, Brushes.Black), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center });
        }
        return baseGrid;
    }

    /// <summary>
    /// Polygons are given in unit coordinates, with (0,0) top-left and (1,1) bottom-right. Kinds
    /// not listed, and plain rectangles, fall back to a plain Rectangle.
    /// </summary>
    private static Shape CreateVectorShape(ShapeKind kind) => kind switch
    {
        ShapeKind.RoundedRectangle => new Rectangle { RadiusX = 16, RadiusY = 16 },
        ShapeKind.Ellipse => new Ellipse(),
        ShapeKind.Triangle => MakePoly((0.5, 0), (1, 1), (0, 1)),
        ShapeKind.Diamond => MakePoly((0.5, 0), (1, 0.5), (0.5, 1), (0, 0.5)),
        ShapeKind.Pentagon => MakePoly((0.5, 0), (1, 0.38), (0.81, 1), (0.19, 1), (0, 0.38)),
        ShapeKind.Hexagon => MakePoly((0.25, 0), (0.75, 0), (1, 0.5), (0.75, 1), (0.25, 1), (0, 0.5)),
        ShapeKind.Star5 => MakePoly((0.5, 0), (0.62, 0.35), (1, 0.35), (0.69, 0.57), (0.81, 0.95), (0.5, 0.72), (0.19, 0.95), (0.31, 0.57), (0, 0.35), (0.38, 0.35)),
        ShapeKind.ArrowRight => MakePoly((0, 0.25), (0.6, 0.25), (0.6, 0), (1, 0.5), (0.6, 1), (0.6, 0.75), (0, 0.75)),
        ShapeKind.ArrowLeft => MakePoly((0.4, 0), (0.4, 0.25), (1, 0.25), (1, 0.75), (0.4, 0.75), (0.4, 1), (0, 0.5)),
        ShapeKind.ArrowUp => MakePoly((0.5, 0), (1, 0.4), (0.75, 0.4), (0.75, 1), (0.25, 1), (0.25, 0.4), (0, 0.4)),
        ShapeKind.ArrowDown => MakePoly((0.25, 0), (0.75, 0), (0.75, 0.6), (1, 0.6), (0.5, 1), (0, 0.6), (0.25, 0.6)),
        ShapeKind.Callout => MakePoly((0, 0), (1, 0), (1, 0.75), (0.45, 0.75), (0.25, 1), (0.28, 0.75), (0, 0.75)),
        ShapeKind.Line => MakePoly((0, 0.45), (1, 0.45), (1, 0.55), (0, 0.55)),
        _ => new Rectangle()
    };

    /// <summary>
    /// Points are scaled to a 100×100 reference grid, for example (0.5, 0) becomes (50, 0).
    /// Stretch.Fill then stretches the polygon to whatever size its container gives it.
    /// </summary>
    private static Polygon MakePoly(params (double x, double y)[] pts)
    {
        var p = new Polygon { Stretch = Stretch.Fill };
        foreach (var (x, y) in pts) p.Points.Add(new Avalonia.Point(x * 100, y * 100));
        return p;
    }

    // 選んだ図形に枠とつまみを付け直す（作り直すとフォーカスのある文字欄が消えるので、今ある図形の見た目だけを直す）
    private void ShowSelection()
    {
        // Every Rectangle sitting directly on SlideCanvas is treated as a handle and removed, so
        // shape visuals must stay inside their Border wrappers.
        foreach (var handle in SlideCanvas.Children.OfType<Rectangle>().ToList()) SlideCanvas.Children.Remove(handle);
        foreach (var box in SlideCanvas.Children.OfType<Border>())
        {
            // The Border's Tag holds its shape model, and it is compared by reference with the
            // selection.
            bool selected = box.Tag == _selectedShape;
            box.BorderBrush = selected ? new SolidColorBrush(Color.FromRgb(196, 62, 28)) : Brushes.Transparent;
            box.BorderThickness = new Thickness(selected ? 1.8 : 0);
        }
        if (_selectedShape != null) DrawSelectionAdorner(_selectedShape);
    }

    private void DrawSelectionAdorner(SlideShapeModel model)
    {
        // Each entry gives the edge letters, the position as a fraction of the shape's size, and
        // the cursor. The letters L, R, T and B decide which edges a drag moves, and C moves none
        // on its axis.
        var handles = new[]
        {
            ("TL", 0d, 0d, StandardCursorType.TopLeftCorner), ("TC", 0.5, 0, StandardCursorType.SizeNorthSouth),
            ("TR", 1, 0, StandardCursorType.TopRightCorner), ("ML", 0, 0.5, StandardCursorType.SizeWestEast),
            ("MR", 1, 0.5, StandardCursorType.SizeWestEast), ("BL", 0, 1, StandardCursorType.BottomLeftCorner),
            ("BC", 0.5, 1, StandardCursorType.SizeNorthSouth), ("BR", 1, 1, StandardCursorType.BottomRightCorner)
        };

        // ドラッグ中はつまみと図形を動かすだけにする（作り直すとキャプチャしたつまみが外れる）。作り直しは離したとき
        var placed = new List<(Rectangle Handle, double X, double Y)>();
        // This moves the handles and the matching Border in place. The 4.5 offset is half of the
        // 9-pixel handle, so each handle is centred on its point. The Border is kept at 16 pixels
        // or more.
        void Place()
        {
            foreach (var (h, x, y) in placed) { Canvas.SetLeft(h, model.Left + model.Width * x - 4.5); Canvas.SetTop(h, model.Top + model.Height * y - 4.5); }
            if (SlideCanvas.Children.OfType<Border>().FirstOrDefault(b => b.Tag == model) is { } box)
            {
                box.Width = Math.Max(16, model.Width); box.Height = Math.Max(16, model.Height);
                Canvas.SetLeft(box, model.Left); Canvas.SetTop(box, model.Top);
            }
        }

        foreach (var (tag, px, py, cur) in handles)
        {
            var handle = new Rectangle
            {
                Width = 9, Height = 9, Fill = Brushes.White,
                Stroke = new SolidColorBrush(Color.FromRgb(196, 62, 28), 1), StrokeThickness = 1.6,
                Cursor = new Cursor(cur)
            };
            Canvas.SetLeft(handle, model.Left + model.Width * px - 4.5);
            Canvas.SetTop(handle, model.Top + model.Height * py - 4.5);
            placed.Add((handle, px, py));

            // Each handle has its own drag flag and last position, captured by its closures.
            bool resizing = false;
            Avalonia.Point lastPt = default;
            // Capturing the pointer keeps move events coming when the cursor leaves the small
            // handle. Marking the event handled stops the canvas from treating the press as a
            // background click and clearing the selection.
            handle.PointerPressed += (_, e) => { resizing = true; lastPt = e.GetPosition(SlideCanvas); e.Pointer.Capture(handle); e.Handled = true; };
            handle.PointerMoved += (_, e) =>
            {
                if (!resizing) return;
                var currPt = e.GetPosition(SlideCanvas);
                // The delta is measured from the previous move event, not from where the drag
                // started, so the size changes step by step.
                double dx = currPt.X - lastPt.X, dy = currPt.Y - lastPt.Y;
                // Dragging a left or top edge moves the origin and shrinks the size by the same
                // delta. For example, Left=100 and Width=200 with dx=30 give Left=130 and
                // Width=170, so the right edge stays at 300. A corner tag such as "TL" runs two
                // branches.
                if (tag.Contains('L')) { model.Left += dx; model.Width = Math.Max(20, model.Width - dx); }
                if (tag.Contains('R')) { model.Width = Math.Max(20, model.Width + dx); }
                if (tag.Contains('T')) { model.Top += dy; model.Height = Math.Max(20, model.Height - dy); }
                if (tag.Contains('B')) { model.Height = Math.Max(20, model.Height + dy); }
                lastPt = currPt; _isModified = true; Place();
            };
            // The full rebuild happens only on release, after capture is freed.
            handle.PointerReleased += (_, e) => { resizing = false; e.Pointer.Capture(null); RenderMainSlide(); RebuildThumbnails(); NotifyStateChanged(); };
            SlideCanvas.Children.Add(handle);
        }
    }

    private void OnCanvasBackgroundPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a press on the canvas itself clears the selection. Presses that started on a shape
        // have a different Source.
        if (e.Source == SlideCanvas)
        {
            _selectedShape = null;
            RenderMainSlide();
        }
    }

    private void OnWorkspaceKeyDown(object? sender, KeyEventArgs e)
    {
        // F5 starts the slide show with the argument true and consumes the key.
        if (e.Key == Key.F5) { StartSlideShow(true); e.Handled = true; return; }
        if (e.Key == Key.Delete && _selectedShape != null)
        {
            // When a text box has focus, Delete edits its text instead of removing the whole
            // shape.
            if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is not TextBox)
            {
                CurrentSlide.Shapes.Remove(_selectedShape);
                _selectedShape = null; _isModified = true; RefreshAll(); NotifyStateChanged();
            }
        }
    }

    private async void OnNewClick(object? sender, RoutedEventArgs e) => await NewDocumentAsync();
    private async void OnOpenClick(object? sender, RoutedEventArgs e) => await ShowOpenDialogAsync();
    private async void OnSaveClick(object? sender, RoutedEventArgs e) => await SaveAsync();

    public async Task ShowOpenDialogAsync()
    {
        // If the user declines to close the current document, no dialog is shown.
        if (!await ConfirmCloseAsync()) return;
        var files = await MacDialogHelper.OpenFilesAsync(this, "プレゼンテーションを開く", false, ("PowerPoint プレゼンテーション", new[] { "pptx", "pptm", "potx", "ppt" }));
        // Only one file can be chosen. A cancelled dialog returns no files and nothing is loaded.
        if (files.Count > 0) LoadFile(files[0]);
    }

    private void OnAddSlideClick(object? sender, RoutedEventArgs e)
    {
        // The title number is based on the current slide count. The new slide goes right after the
        // current one and becomes current.
        var s = new SlideModel { Title = $"スライド {_presentation.Slides.Count + 1}" };
        s.Shapes.Add(new SlideShapeModel { ShapeKind = ShapeKind.TextBox, Text = "タイトルを入力", Left = 60, Top = 40, Width = 840, Height = 70, FillColorHex = "Transparent", TextColorHex = "1E293B", FontSizePt = 32, IsBold = true });
        _presentation.Slides.Insert(_currentSlideIdx + 1, s);
        _currentSlideIdx++; _selectedShape = null; _isModified = true; RefreshAll(); NotifyStateChanged();
    }

    private void OnDuplicateSlideClick(object? sender, RoutedEventArgs e)
    {
        var srcSlide = CurrentSlide;
        var newSlide = new SlideModel { Title = srcSlide.Title + " (コピー)", BackgroundColorHex = srcSlide.BackgroundColorHex, Notes = srcSlide.Notes, Transition = srcSlide.Transition };
        foreach (var shp in srcSlide.Shapes)
        {
            // Each shape is rebuilt property by property. The ImageData array is assigned by
            // reference, so the copy shares the same bytes.
            newSlide.Shapes.Add(new SlideShapeModel { ShapeKind = shp.ShapeKind, Text = shp.Text, Left = shp.Left, Top = shp.Top, Width = shp.Width, Height = shp.Height, FillColorHex = shp.FillColorHex, GradientEndColorHex = shp.GradientEndColorHex, OutlineColorHex = shp.OutlineColorHex, OutlineWidthPt = shp.OutlineWidthPt, TextColorHex = shp.TextColorHex, FontSizePt = shp.FontSizePt, IsBold = shp.IsBold, Alignment = shp.Alignment, ImageData = shp.ImageData, Table = shp.Table, RotationDeg = shp.RotationDeg, Animation = shp.Animation, AnimationDurationSec = shp.AnimationDurationSec, AnimationOrder = shp.AnimationOrder, WordArtPreset = shp.WordArtPreset, FontFamily = shp.FontFamily, WordArtHasShadow = shp.WordArtHasShadow });
        }
        _presentation.Slides.Insert(_currentSlideIdx + 1, newSlide);
        _currentSlideIdx++; _isModified = true; RefreshAll(); NotifyStateChanged();
    }

    private void OnDeleteSlideClick(object? sender, RoutedEventArgs e)
    {
        // At least one slide always remains.
        if (_presentation.Slides.Count <= 1) return;
        _presentation.Slides.RemoveAt(_currentSlideIdx);
        // The index is clamped so that deleting the last slide selects the new last one. For
        // example, with 3 slides at index 2, deleting leaves 2 slides at index 1.
        _currentSlideIdx = Math.Clamp(_currentSlideIdx, 0, _presentation.Slides.Count - 1);
        _selectedShape = null; _isModified = true; RefreshAll(); NotifyStateChanged();
    }

    private void OnMoveSlideUpClick(object? sender, RoutedEventArgs e)
    {
        if (_currentSlideIdx <= 0) return;
        // Removing and re-inserting at index-1 swaps the slide with the one before it, and the
        // index follows the slide.
        var slide = CurrentSlide; _presentation.Slides.RemoveAt(_currentSlideIdx); _presentation.Slides.Insert(_currentSlideIdx - 1, slide);
        _currentSlideIdx--; _isModified = true; RefreshAll(); NotifyStateChanged();
    }

    private void OnMoveSlideDownClick(object? sender, RoutedEventArgs e)
    {
        // The last slide cannot move further down.
        if (_currentSlideIdx >= _presentation.Slides.Count - 1) return;
        var slide = CurrentSlide; _presentation.Slides.RemoveAt(_currentSlideIdx); _presentation.Slides.Insert(_currentSlideIdx + 1, slide);
        _currentSlideIdx++; _isModified = true; RefreshAll(); NotifyStateChanged();
    }

    private void OnToggleShapeBold(object? sender, RoutedEventArgs e)
    {
        if (_selectedShape is null) return;
        _selectedShape.IsBold = !_selectedShape.IsBold; _isModified = true; RefreshAll(); NotifyStateChanged();
    }

    private void OnFontSizeChanged(object? sender, SelectionChangedEventArgs e)
    {
        // _suppressSync stops the combo box from writing back to the shape while it is being
        // filled from the model. The null check covers events that fire before the control exists.
        if (_suppressSync || FontSizeCombo == null || _selectedShape == null) return;
        // Items whose content is not a number are ignored and leave the size unchanged.
        if (FontSizeCombo.SelectedItem is ComboBoxItem item && double.TryParse(item.Content?.ToString(), out double size))
        {
            _selectedShape.FontSizePt = size; _isModified = true; RefreshAll(); NotifyStateChanged();
        }
    }

    private void OnFillColorSelected(object? s, string hex)
    {
        if (_selectedShape == null) return;
        // An empty colour means no fill, stored as "Transparent" to match the check in
        // BuildShapeInnerVisual.
        _selectedShape.FillColorHex = string.IsNullOrEmpty(hex) ? "Transparent" : hex; _isModified = true; RefreshAll(); NotifyStateChanged();
    }

    private void OnTextColorSelected(object? s, string hex)
    {
        if (_selectedShape == null) return;
        // An empty colour resets the text to black.
        _selectedShape.TextColorHex = string.IsNullOrEmpty(hex) ? "000000" : hex; _isModified = true; RefreshAll(); NotifyStateChanged();
    }

    private void OnDeleteShapeClick(object? sender, RoutedEventArgs e)
    {
        if (_selectedShape == null) return;
        CurrentSlide.Shapes.Remove(_selectedShape); _selectedShape = null; _isModified = true; RefreshAll(); NotifyStateChanged();
    }

    private void OnInsertTextBox(object? sender, RoutedEventArgs e)
    {
        // The new text box is placed at a fixed spot and selected at once, so it is the target of
        // the next shape command.
        var shape = new SlideShapeModel { ShapeKind = ShapeKind.TextBox, Text = "テキストを入力", Left = 140, Top = 180, Width = 360, Height = 70, FillColorHex = "Transparent", TextColorHex = "1E293B", FontSizePt = 20 };
        CurrentSlide.Shapes.Add(shape); _selectedShape = shape; _isModified = true; RefreshAll(); NotifyStateChanged();
    }
}
