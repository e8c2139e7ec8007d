/*
 * Hosts an editable slide presentation inside a user control. A PresentationModel held in
 * _presentation is drawn onto SlideCanvas, into a thumbnail strip and into a sorter grid, and
 * every edit writes straight into that model before redrawing. Mouse handlers on each shape's
 * Border and on eight resize handles change the shape's position and size while the mouse moves;
 * the full redraw waits until the button is released, because rebuilding the canvas would remove
 * the element holding mouse capture. Edits set _isModified and raise StateChanged, and saving,
 * loading and closing go through PresentationIO and ConfirmClose. The slide show, the macro and
 * add-in hooks, and the backstage commands all work on the same _presentation and _currentSlideIdx
 * fields.
 */
using Microsoft.Win32;
using DaldeTix.Core.Common;
using DaldeTix.Core.Models;
using DaldeTix.Core.PowerPoint;
using DaldeTix.Core.VBA;
using DaldeTix.Core.Word;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using DaldeTix.UI.Controls;

namespace DaldeTix.UI.Workspaces;

/// <summary>PowerPoint ノーコード・プレゼン作成ワークスペース (Slide Masterライク編集対応)。</summary>
public partial class SlideWorkspaceControl : UserControl, IDocumentWorkspace
{
    /// <summary>
    /// The presentation being edited. NewDocument and LoadFile replace it as a whole, so anything
    /// that must see the current one, such as the add-in bridge, reads it through a delegate
    /// instead of keeping the instance it got at construction.
    /// </summary>
    private PresentationModel _presentation = new();
    /// <summary>
    /// Empty means there is no file to save to, so Save falls through to SaveAs. LoadFile also
    /// leaves it empty for .potx templates.
    /// </summary>
    private string _currentFilePath = string.Empty;
    /// <summary>
    /// Index of the slide shown in the editor. It is read through CurrentSlide, which clamps it,
    /// and also by the add-in bridge and by the slide show when it starts from the current slide.
    /// </summary>
    private int _currentSlideIdx = 0;
    /// <summary>
    /// The shape that owns the selection border and handles. After a slide duplicate it can still
    /// refer to a shape on the source slide, which is why RenderMainSlide draws handles only when
    /// the current slide contains it.
    /// </summary>
    private SlideShapeModel? _selectedShape;
    /// <summary>
    /// Set by model edits and cleared only by a successful save, a load or a new document.
    /// ConfirmClose prompts only while it is true.
    /// </summary>
    private bool _isModified;

    /// <summary>
    /// Current view. RefreshAll rebuilds the sorter grid only while this is SlideSorter, and
    /// OnToggleNotesPane ignores the toggle in the sorter and reading views.
    /// </summary>
    private SlideViewModeKind _viewMode = SlideViewModeKind.Normal;
    /// <summary>
    /// Starts true so that change handlers raised while InitializeComponent builds the combos and
    /// the notes box return early. The first SyncControlsFromSlide, reached from the constructor's
    /// RefreshAll, sets it false in its finally block; later syncs raise it only while they assign
    /// control values.
    /// </summary>
    private bool _suppressSync = true;

    /// <summary>
    /// Last pointer position on SlideCanvas during a shape drag. Each MouseMove moves the shape by
    /// the distance from here and then stores the new position, so the movement adds up in small
    /// steps.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// True between a shape's mouse-down and its mouse-up. MouseMove on a shape moves it only while
    /// this is set and that shape is the selected one.
    /// </summary>
    private bool _isDraggingShape;

    public DocumentKind Kind => DocumentKind.Slide;
    /// <summary>
    /// Uses the file name, e.g. "deck.pptx" for a path ending in that name, and falls back to the
    /// model's Title for an unsaved document or one opened from a template.
    /// </summary>
    public string DocumentTitle => !string.IsNullOrEmpty(_currentFilePath) ? System.IO.Path.GetFileName(_currentFilePath) : _presentation.Title;
    public string CurrentFilePath => _currentFilePath;
    public bool IsModified => _isModified;
    public SlideViewModeKind ViewMode => _viewMode;

    /// <summary>
    /// Clamps the index so that a stale value still reads a real slide: with 3 slides, an index of
    /// 5 reads slide 2 and -1 reads slide 0. With no slides it returns a new SlideModel that is not
    /// in the list.
    /// </summary>
    private SlideModel CurrentSlide => _presentation.Slides.Count > 0
        ? _presentation.Slides[Math.Clamp(_currentSlideIdx, 0, _presentation.Slides.Count - 1)]
        : new SlideModel();

    /// <summary>
    /// Raised through NotifyStateChanged after edits, loads, saves and new documents. A shape drag
    /// raises it once, on mouse-up, while typing in a shape raises it on every text change.
    /// </summary>
    public event EventHandler? StateChanged;
    /// <summary>
    /// Raised by the backstage recent list for a path whose detected kind is not a slide document,
    /// which is passed on instead of loaded here.
    /// </summary>
    public event EventHandler<string>? RequestOpenFile;

    public SlideWorkspaceControl()
    {
        InitializeComponent();

        // The bridge is given delegates rather than values, so each call through them reads the
        // presentation and slide index current at that moment. Its change callback runs through
        // Dispatcher.Invoke, so a call from another thread still reaches the WPF elements on the
        // UI thread before the document is marked modified and redrawn.
        AddinHostPane.AttachBridge(new SlideAddinBridge(
            () => _presentation,
            () => _currentSlideIdx,
            () =>
            {
                Dispatcher.Invoke(() =>
                {
                    _isModified = true;
                    RefreshAll();
                    NotifyStateChanged();
                });
            }));

        // Add-in buttons are filled before the first draw. RefreshAll then syncs the ribbon
        // controls, which also ends the initial _suppressSync period.
        RefreshAddinRibbon();
        RefreshAll();
        // A newly built control reports no unsaved changes, whatever the initial refresh did.
        _isModified = false;
    }

    #region ドキュメント管理

    /// <summary>
    /// ConfirmClose may save first or be cancelled; after a cancel nothing is reset.
    /// </summary>
    public void NewDocument()
    {
        if (!ConfirmClose()) return;
        _presentation = new PresentationModel();
        _currentSlideIdx = 0;
        _selectedShape = null;
        _currentFilePath = string.Empty;
        _isModified = false;
        RefreshAll();
        NotifyStateChanged();
    }

    /// <summary>
    /// Returns false without a message when the path does not exist. An exception during loading is
    /// shown in a message box and also returns false, and because _presentation is assigned only
    /// when Load returns, the previous presentation stays in place.
    /// </summary>
    public bool LoadFile(string filePath)
    {
        if (!File.Exists(filePath)) return false;
        try
        {
            _presentation = Core.PowerPoint.PresentationIO.Load(filePath);
            // Makes sure there is at least one slide, so CurrentSlide and the editor have a real
            // slide after loading.
            if (_presentation.Slides.Count == 0) _presentation.Slides.Add(new SlideModel());
            _currentSlideIdx = 0;
            _selectedShape = null;
            // A .potx template (any letter case, so ".POTX" too) is opened as untitled. The path
            // is dropped so that the first Save goes through SaveAs instead of writing over the
            // template, while the recent list below still records the template's path.
            _currentFilePath = System.IO.Path.GetExtension(filePath).Equals(".potx", StringComparison.OrdinalIgnoreCase) ? string.Empty : filePath;
            _isModified = false;

            RecentFilesService.AddRecent(filePath, DocumentKind.Slide);
            RefreshAll();
            NotifyStateChanged();
            StatusText.Text = $"読み込み完了: {System.IO.Path.GetFileName(filePath)}";
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show("読み込みエラー:\n" + ex.Message, "JalraTia PowerPoint", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// With no path yet this shows the save dialog. Either way the result says whether a file was
    /// written.
    /// </summary>
    public bool Save()
    {
        if (string.IsNullOrEmpty(_currentFilePath)) return SaveAs();
        return SaveToPath(_currentFilePath);
    }

    public bool SaveAs()
    {
        // The file name defaults to "Presentation1.pptx" for a new document and to the current
        // file's name otherwise. The chosen path is passed to SaveToPath unchanged.
        var dialog = new SaveFileDialog
        {
            Filter = "PowerPoint プレゼンテーション (*.pptx)|*.pptx|マクロ有効 (*.pptm)|*.pptm|PowerPoint 97-2003 (*.ppt)|*.ppt|PowerPoint テンプレート (*.potx)|*.potx",
            DefaultExt = ".pptx",
            FileName = string.IsNullOrEmpty(_currentFilePath) ? "Presentation1.pptx" : System.IO.Path.GetFileName(_currentFilePath)
        };
        if (dialog.ShowDialog() != true) return false;
        return SaveToPath(dialog.FileName);
    }

    /// <summary>
    /// Only after PresentationIO.Save returns does the control take the path, clear the modified
    /// flag and update the recent list. An exception leaves all three unchanged and returns false.
    /// The status line shows the local time as HH:mm:ss.
    /// </summary>
    private bool SaveToPath(string path)
    {
        try
        {
            Core.PowerPoint.PresentationIO.Save(_presentation, path);
            _currentFilePath = path;
            _isModified = false;
            RecentFilesService.AddRecent(path, DocumentKind.Slide);
            NotifyStateChanged();
            StatusText.Text = $"保存しました: {System.IO.Path.GetFileName(path)} ({DateTime.Now:HH:mm:ss})";
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show("保存エラー:\n" + ex.Message, "JalraTia PowerPoint", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Returns whether the caller may discard the document. An unmodified document returns true at
    /// once. Yes returns Save's result, so cancelling the save dialog keeps the document open; No
    /// returns true; Cancel returns false.
    /// </summary>
    public bool ConfirmClose()
    {
        if (!_isModified) return true;
        var result = MessageBox.Show($"'{DocumentTitle}' の変更内容を保存しますか？", "JalraTia PowerPoint", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
        if (result == MessageBoxResult.Yes) return Save();
        return result != MessageBoxResult.Cancel;
    }

    private void NotifyStateChanged() => StateChanged?.Invoke(this, EventArgs.Empty);

    #endregion

    #region UI 同期

    /// <summary>
    /// Most edits that change slides, shapes or the selection end here, so the main canvas, the
    /// thumbnail strip, the sorter (only in sorter view) and the ribbon controls all show the same
    /// state.
    /// </summary>
    private void RefreshAll()
    {
        RenderMainSlide();
        RebuildThumbnails();
        if (_viewMode == SlideViewModeKind.SlideSorter) RebuildSlideSorter();
        SyncControlsFromSlide();
    }

    /// <summary>
    /// Copies the current slide's notes, the slide counter, the slide's transition and the selected
    /// shape's animation into the controls. _suppressSync stays true meanwhile, so the change
    /// handlers these assignments raise neither write the values back nor mark the document
    /// modified; finally restores it even if a step throws.
    /// </summary>
    private void SyncControlsFromSlide()
    {
        _suppressSync = true;
        try
        {
            var slide = CurrentSlide;
            NotesTextBox.Text = slide.Notes;
            // Shows a 1-based position: index 0 of 4 slides reads as "1 / 4".
            SlideCounterText.Text = $"スライド {_currentSlideIdx + 1} / {_presentation.Slides.Count}";

            // Target UI combos selection
            foreach (ComboBoxItem tItem in TransitionCombo.Items)
            {
                // Items are matched by their Tag text against the enum name. If no item matches,
                // the previous selection stays, and the animation combo below works the same way.
                if (tItem.Tag?.ToString() == slide.Transition.ToString()) { TransitionCombo.SelectedItem = tItem; break; }
            }
            // With no shape selected, the animation combo keeps whatever it showed last.
            if (_selectedShape != null)
            {
                foreach (ComboBoxItem aItem in AnimationCombo.Items)
                {
                    if (aItem.Tag?.ToString() == _selectedShape.Animation.ToString()) { AnimationCombo.SelectedItem = aItem; break; }
                }
            }
        }
        finally { _suppressSync = false; }
    }

    /// <summary>
    /// Rebuilds every thumbnail from scratch. Each one is a 960×540 canvas of read-only shape
    /// visuals that a Viewbox scales into a 176×99 border, about 0.183 of full size on both axes,
    /// so proportions match the main slide.
    /// </summary>
    private void RebuildThumbnails()
    {
        ThumbnailStack.Children.Clear();
        for (int i = 0; i < _presentation.Slides.Count; i++)
        {
            // A for loop's i is one variable shared by all iterations. Copying it gives each click
            // handler its own slide index instead of the value the loop ends with.
            int idx = i;
            var slide = _presentation.Slides[i];
            bool isSelected = idx == _currentSlideIdx;

            // IsHitTestVisible false keeps the small shapes from taking clicks, so a click lands
            // on the surrounding StackPanel.
            var canvas = new Canvas { Width = 960, Height = 540, Background = ConvertBrush(slide.BackgroundColorHex, Brushes.White), IsHitTestVisible = false };
            foreach (var s in slide.Shapes) canvas.Children.Add(BuildReadOnlyShapeVisual(s));

            var border = new Border
            {
                Width = 176, Height = 99,
                BorderBrush = isSelected ? new SolidColorBrush(Color.FromRgb(196, 62, 28)) : new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(isSelected ? 2.5 : 1),
                CornerRadius = new CornerRadius(4),
                Child = new Viewbox { Child = canvas }
            };

            var labelStack = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0, 0, 0, 10), Cursor = Cursors.Hand };
            labelStack.Children.Add(border);
            labelStack.Children.Add(new TextBlock
            {
                Text = $"{idx + 1}. {slide.Title}",
                FontSize = 11,
                FontWeight = isSelected ? FontWeights.Bold : FontWeights.Normal,
                Foreground = isSelected ? new SolidColorBrush(Color.FromRgb(196, 62, 28)) : new SolidColorBrush(Color.FromRgb(55, 65, 81)),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(2, 3, 2, 0)
            });

            // Choosing a thumbnail clears the shape selection, because the selected shape belongs
            // to the old slide, and redraws everything, including the highlighted border.
            labelStack.MouseLeftButtonDown += (_, _) =>
            {
                _currentSlideIdx = idx;
                _selectedShape = null;
                RefreshAll();
            };
            ThumbnailStack.Children.Add(labelStack);
        }
    }

    /// <summary>
    /// Rebuilds the editable canvas with one interactive Border per shape in list order, so later
    /// shapes are drawn on top, and then adds handles for the selection.
    /// </summary>
    private void RenderMainSlide()
    {
        SlideCanvas.Children.Clear();
        var slide = CurrentSlide;
        SlideCanvas.Background = ConvertBrush(slide.BackgroundColorHex, Brushes.White);

        foreach (var shape in slide.Shapes)
        {
            SlideCanvas.Children.Add(CreateInteractiveShapeVisual(shape));
        }

        // Draw resizing handles if selected
        if (_selectedShape != null && slide.Shapes.Contains(_selectedShape))
        {
            // Because of the Contains check above, no handles are drawn when the selection refers
            // to a shape from another slide, as after a slide duplicate.
            DrawSelectionAdorner(_selectedShape);
        }
    }

    /// <summary>
    /// Non-interactive copy used by the thumbnails, the sorter and the slide show. Unlike
    /// CreateInteractiveShapeVisual it has no selection border, Tag or mouse handlers.
    /// </summary>
    private FrameworkElement BuildReadOnlyShapeVisual(SlideShapeModel model)
    {
        // Each side is at least 16, so a shape stored as 0×0 still shows as 16×16.
        var container = new Border
        {
            Width = Math.Max(16, model.Width),
            Height = Math.Max(16, model.Height),
            Background = Brushes.Transparent
        };
        Canvas.SetLeft(container, model.Left);
        Canvas.SetTop(container, model.Top);
        // Rotation is about the centre because of the 0.5, 0.5 origin. Shapes with a rotation of 0
        // get no transform at all.
        if (model.RotationDeg != 0)
        {
            container.RenderTransformOrigin = new Point(0.5, 0.5);
            container.RenderTransform = new RotateTransform(model.RotationDeg);
        }
        container.Child = BuildShapeInnerVisual(model, editable: false);
        return container;
    }

    /// <summary>
    /// Tag holds the model, so ShowSelection and the Place step of a resize can find this shape's
    /// Border among the canvas children.
    /// </summary>
    private FrameworkElement CreateInteractiveShapeVisual(SlideShapeModel model)
    {
        bool isSelected = model == _selectedShape;

        // Only the selected shape gets a visible 1.8 border. The transparent background still
        // makes the whole box hit-testable, so it can be dragged from any point.
        var container = new Border
        {
            Width = Math.Max(16, model.Width),
            Height = Math.Max(16, model.Height),
            BorderBrush = isSelected ? new SolidColorBrush(Color.FromRgb(196, 62, 28)) : Brushes.Transparent,
            BorderThickness = new Thickness(isSelected ? 1.8 : 0),
            Background = Brushes.Transparent,
            Cursor = Cursors.SizeAll,
            Tag = model
        };
        Canvas.SetLeft(container, model.Left);
        Canvas.SetTop(container, model.Top);
        if (model.RotationDeg != 0)
        {
            container.RenderTransformOrigin = new Point(0.5, 0.5);
            container.RenderTransform = new RotateTransform(model.RotationDeg);
        }
        container.Child = BuildShapeInnerVisual(model, editable: true);

        // トップレベル: 移動とクリック処理
        container.MouseLeftButtonDown += (s, e) =>
        {
            // The click only selects the shape and starts the drag. The border and handles for the
            // new selection appear when the button is released and the canvas is rebuilt.
            _selectedShape = model;
            _dragStart = e.GetPosition(SlideCanvas);
            _isDraggingShape = true;
            container.CaptureMouse();
            SyncControlsFromSlide();   // 作り直しは離したときに一度だけ（作り直すとキャプチャした図形が外れる）
        };

        // During a drag only the model and this Border's canvas position change, so the element
        // holding mouse capture stays on the canvas.
        container.MouseMove += (s, e) =>
        {
            if (!_isDraggingShape || _selectedShape != model) return;
            var pos = e.GetPosition(SlideCanvas);
            double dx = pos.X - _dragStart.X;
            double dy = pos.Y - _dragStart.Y;
            // Movement is limited only at the left and top: with Left 5 and a delta of -10, Left
            // becomes 0 rather than -5.
            model.Left = Math.Max(0, model.Left + dx);
            model.Top = Math.Max(0, model.Top + dy);
            _dragStart = pos;
            _isModified = true;
            Canvas.SetLeft(container, model.Left);
            Canvas.SetTop(container, model.Top);
        };

        // Mouse-up ends the drag with one full rebuild. It redraws the selection border and
        // handles at the new position, refreshes the thumbnails and raises StateChanged once for
        // the whole drag.
        container.MouseLeftButtonUp += (s, e) =>
        {
            if (_isDraggingShape)
            {
                _isDraggingShape = false;
                container.ReleaseMouseCapture();
                RenderMainSlide();
                RebuildThumbnails();
                NotifyStateChanged();
            }
        };

        return container;
    }

    /// <summary>
    /// Chooses one visual in this order: non-empty image data, then a table with rows, then a
    /// WordArtPreset, and otherwise a vector shape (not for text boxes) with text laid over it. The
    /// editable flag matters only in that last case.
    /// </summary>
    private FrameworkElement BuildShapeInnerVisual(SlideShapeModel model, bool editable)
    {
        if (model.ImageData != null && model.ImageData.Length > 0)
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = new MemoryStream(model.ImageData);
                // OnLoad decodes the whole image during EndInit, so the bitmap no longer reads
                // from the MemoryStream afterwards. Freeze makes the bitmap immutable so it can be
                // shared.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();
                return new System.Windows.Controls.Image { Source = bitmap, Stretch = Stretch.Fill };
            }
            catch { }
        }

        // This is also reached when image bytes could not be decoded, since the empty catch lets
        // the shape fall through to the table, WordArtPreset or plain-shape paths. The Count check
        // also guards the Max call below, which throws on an empty list.
        if (model.Table != null && model.Table.Rows.Count > 0)
        {
            var grid = new Grid { Background = Brushes.White };
            for (int r = 0; r < model.Table.Rows.Count; r++) grid.RowDefinitions.Add(new RowDefinition());
            // The column count is the length of the longest row, and at least 1: rows of 3, 2 and
            // 4 cells give 4 columns, and shorter rows leave their trailing cells empty. Row 0 is
            // drawn as a header, in bold on a tinted background.
            int cols = Math.Max(1, model.Table.Rows.Max(r => r.Count));
            for (int c = 0; c < cols; c++) grid.ColumnDefinitions.Add(new ColumnDefinition());

            for (int r = 0; r < model.Table.Rows.Count; r++)
                for (int c = 0; c < model.Table.Rows[r].Count; c++)
                {
                    var cell = new Border
                    {
                        BorderBrush = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                        BorderThickness = new Thickness(0.8),
                        Background = r == 0 ? new SolidColorBrush(Color.FromRgb(226, 232, 240)) : Brushes.White,
                        Padding = new Thickness(4),
                        Child = new TextBlock
                        {
                            Text = model.Table.Rows[r][c],
                            FontSize = 13,
                            FontWeight = r == 0 ? FontWeights.Bold : FontWeights.Normal,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    };
                    Grid.SetRow(cell, r);
                    Grid.SetColumn(cell, c);
                    grid.Children.Add(cell);
                }
            return grid;
        }

        // The preview model takes the shape's TextColorHex as the art's fill colour, and
        // OnInsertWordArtClick maps it the other way, so the colour survives the round trip. An
        // empty outline colour falls back to a fixed default, and the ShadowOutlineFrame preset
        // gets a 2.0 outline instead of 1.4.
        if (model.WordArtPreset != null)
        {
            var artCanvas = new WordArtCanvasElement();
            var previewModel = new WordWordArtModel
            {
                Text = model.Text,
                Preset = model.WordArtPreset.Value,
                FontSizePt = model.FontSizePt,
                FontFamily = model.FontFamily,
                FillColorHex = model.TextColorHex,
                OutlineColorHex = string.IsNullOrEmpty(model.OutlineColorHex) ? "1E3A8A" : model.OutlineColorHex,
                OutlineThicknessPt = model.WordArtPreset == WordArtPresetKind.ShadowOutlineFrame ? 2.0 : 1.4,
                HasShadow = model.WordArtHasShadow,
                Alignment = model.Alignment
            };
            artCanvas.UpdatePreview(previewModel);
            return artCanvas;
        }

        // Layers the parts in a Grid: the vector shape first, then the text on top, both filling
        // the container.
        var grid2 = new Grid();

        // Draw geometric shape
        if (model.ShapeKind != ShapeKind.TextBox)
        {
            // The stroke is transparent when there is no outline colour. Its thickness is at least
            // 1, so a width of 0 still draws a 1-unit stroke when a colour is set.
            var shape = CreateVectorShape(model.ShapeKind);
            shape.Fill = model.FillColorHex.Equals("Transparent", StringComparison.OrdinalIgnoreCase) ? Brushes.Transparent : ConvertBrush(model.FillColorHex, Brushes.SteelBlue);
            shape.Stroke = string.IsNullOrEmpty(model.OutlineColorHex) ? Brushes.Transparent : ConvertBrush(model.OutlineColorHex, Brushes.White);
            shape.StrokeThickness = Math.Max(1, model.OutlineWidthPt);
            grid2.Children.Add(shape);
        }

        // テキスト表示: インライン編集
        if (editable)
        {
            // TextAlignmentKind Left and Right map directly, and any other value becomes Center.
            var tb = new TextBox
            {
                Text = model.Text,
                FontSize = model.FontSizePt,
                FontWeight = model.IsBold ? FontWeights.Bold : FontWeights.Normal,
                Foreground = ConvertBrush(model.TextColorHex, Brushes.Black),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalContentAlignment = VerticalAlignment.Center,
                TextAlignment = model.Alignment switch
                {
                    TextAlignmentKind.Left => TextAlignment.Left,
                    TextAlignmentKind.Right => TextAlignment.Right,
                    _ => TextAlignment.Center
                }
            };

            // Each text change is written straight into the model. When the edited shape is the
            // first one on the current slide, the text up to the first '\n' becomes the slide
            // title, so "Sales\nQ1" sets the title to "Sales".
            tb.TextChanged += (_, _) =>
            {
                model.Text = tb.Text;
                _isModified = true;
                if (model == CurrentSlide.Shapes.FirstOrDefault()) CurrentSlide.Title = tb.Text.Split('\n')[0];
                NotifyStateChanged();
            };
            tb.GotFocus += (_, _) => { if (_selectedShape != model) { _selectedShape = model; SyncControlsFromSlide(); ShowSelection(); } }; // 文字欄がクリックを受け取るので、そのフォーカスで図形を選ぶ
            // Rebuilding thumbnails on focus loss instead of in TextChanged avoids recreating
            // every thumbnail on each keystroke.
            tb.LostFocus += (_, _) => RebuildThumbnails();
            grid2.Children.Add(tb);
        }
        else if (!string.IsNullOrEmpty(model.Text))
        {
            // Read-only copies show text only when there is some.
            grid2.Children.Add(new TextBlock
            {
                Text = model.Text,
                FontSize = model.FontSizePt,
                FontWeight = model.IsBold ? FontWeights.Bold : FontWeights.Normal,
                Foreground = ConvertBrush(model.TextColorHex, Brushes.Black),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            });
        }

        return grid2;
    }

    /// <summary>
    /// Polygon kinds are given as points in a unit square. RoundedRectangle uses corner radii of
    /// 16, and any kind not listed here gets a plain Rectangle.
    /// </summary>
    private static Shape CreateVectorShape(ShapeKind kind)
    {
        return kind switch
        {
            ShapeKind.RoundedRectangle => new Rectangle { RadiusX = 16, RadiusY = 16 },
            ShapeKind.Ellipse => new Ellipse(),
            ShapeKind.Triangle => MakePoly((0.5, 0), (1, 1), (0, 1)),
            ShapeKind.Diamond => MakePoly((0.5, 0), (1, 0.5), (0.5, 1), (0, 0.5)),
            ShapeKind.Pentagon => MakePoly((0.5, 0), (1, 0.38), (0.81, 1), (0.19, 1), (0, 0.38)),
            ShapeKind.Hexagon => MakePoly((0.25, 0), (0.75, 0), (1, 0.5), (0.75, 1), (0.25, 1), (0, 0.5)),
            ShapeKind.Star => MakePoly((0.5, 0), (0.62, 0.35), (1, 0.35), (0.69, 0.57), (0.81, 0.95), (0.5, 0.72), (0.19, 0.95), (0.31, 0.57), (0, 0.35), (0.38, 0.35)),
            ShapeKind.ArrowRight => MakePoly((0, 0.25), (0.6, 0.25), (0.6, 0), (1, 0.5), (0.6, 1), (0.6, 0.75), (0, 0.75)),
            ShapeKind.ArrowLeft => MakePoly((0.4, 0), (0.4, 0.25), (1, 0.25), (1, 0.75), (0.4, 0.75), (0.4, 1), (0, 0.5)),
            ShapeKind.ArrowDown => MakePoly((0.5, 0), (1, 0.4), (0.75, 0.4), (0.75, 1), (0.25, 1), (0.25, 0.4), (0, 0.4)),
            ShapeKind.ArrowUp => MakePoly((0.25, 0), (0.75, 0), (0.75, 0.6), (1, 0.6), (0.5, 1), (0, 0.6), (0.25, 0.6)),
            ShapeKind.Callout => MakePoly((0, 0), (1, 0), (1, 0.75), (0.45, 0.75), (0.25, 1), (0.28, 0.75), (0, 0.75)),
            ShapeKind.Line => MakePoly((0, 0.45), (1, 0.45), (1, 0.55), (0, 0.55)),
            _ => new Rectangle()
        };
    }

    /// <summary>
    /// Stretch.Fill scales the unit-square points to the Grid's size: in a 220×140 shape the
    /// triangle's (0.5, 0) apex sits at (110, 0) and its base corners at (0, 140) and (220, 140).
    /// </summary>
    private static Polygon MakePoly(params (double X, double Y)[] pts)
    {
        var poly = new Polygon { Stretch = Stretch.Fill };
        foreach (var (x, y) in pts) poly.Points.Add(new Point(x, y));
        return poly;
    }

    // 選んだ図形に枠とつまみを付け直す（作り直すとフォーカスのある文字欄が消えるので、今ある図形の見た目だけを直す）
    private void ShowSelection()
    {
        // Every direct Rectangle child of SlideCanvas is a handle, because shapes sit inside
        // Borders. ToList copies them first so that removing them does not change the collection
        // being enumerated.
        foreach (var handle in SlideCanvas.Children.OfType<Rectangle>().ToList()) SlideCanvas.Children.Remove(handle);
        // Only border colours and thicknesses change; each Border and its focused TextBox stay
        // where they are.
        foreach (var box in SlideCanvas.Children.OfType<Border>())
        {
            bool selected = box.Tag == _selectedShape;
            box.BorderBrush = selected ? new SolidColorBrush(Color.FromRgb(196, 62, 28)) : Brushes.Transparent;
            box.BorderThickness = new Thickness(selected ? 1.8 : 0);
        }
        // New handles are added for the new selection. With no selection the canvas is left
        // without handles.
        if (_selectedShape != null) DrawSelectionAdorner(_selectedShape);
    }

    /// <summary>
    /// Adds eight 9×9 handles as direct canvas children, not inside the shape's Border, so the
    /// shape's rotation transform does not apply to them. Each handle's direction pair is its
    /// fraction of the width and height: TL is (0, 0) and BC is (0.5, 1).
    /// </summary>
    private void DrawSelectionAdorner(SlideShapeModel model)
    {
        // The letters in a tag set the resize rules: L and T move that edge, changing Left or Top
        // along with the size, while R and B change only the size. Corner tags carry two letters,
        // such as "TL" or "BR".
        var handles = new (string Tag, double DirX, double DirY, Cursor Cursor)[]
        {
            ("TL", 0, 0, Cursors.SizeNWSE), ("TC", 0.5, 0, Cursors.SizeNS), ("TR", 1, 0, Cursors.SizeNESW),
            ("ML", 0, 0.5, Cursors.SizeWE), ("MR", 1, 0.5, Cursors.SizeWE),
            ("BL", 0, 1, Cursors.SizeNESW), ("BC", 0.5, 1, Cursors.SizeNS), ("BR", 1, 1, Cursors.SizeNWSE)
        };

        // ドラッグ中はつまみと図形を動かすだけにする（作り直すとキャプチャしたつまみが外れる）。作り直しは離したとき
        var placed = new List<(Rectangle Handle, double X, double Y)>();
        // During a resize, moves the handles and the shape's Border to match the model without
        // rebuilding the canvas. The 4.5 offset is half the 9-unit handle and centres it on its
        // point: Left 100, Width 200 and x 1 give 295.5.
        void Place()
        {
            foreach (var (h, x, y) in placed) { Canvas.SetLeft(h, model.Left + model.Width * x - 4.5); Canvas.SetTop(h, model.Top + model.Height * y - 4.5); }
            // The Border is found by its Tag, which is this same model instance, and is resized
            // with the 16-unit minimum it was created with.
            if (SlideCanvas.Children.OfType<Border>().FirstOrDefault(b => b.Tag == model) is { } box)
            {
                box.Width = Math.Max(16, model.Width); box.Height = Math.Max(16, model.Height);
                Canvas.SetLeft(box, model.Left); Canvas.SetTop(box, model.Top);
            }
        }

        foreach (var (tag, dx, dy, cursor) in handles)
        {
            var handle = new Rectangle
            {
                Width = 9, Height = 9,
                Fill = Brushes.White,
                Stroke = new SolidColorBrush(Color.FromRgb(196, 62, 28)),
                StrokeThickness = 1.6,
                Cursor = cursor
            };
            Canvas.SetLeft(handle, model.Left + model.Width * dx - 4.5);
            Canvas.SetTop(handle, model.Top + model.Height * dy - 4.5);
            placed.Add((handle, dx, dy));

            // State captured by this handle's closures, so each handle tracks its own drag
            // separately from _isDraggingShape.
            bool resizing = false;
            Point lastPt = default;

            // Marking the event handled keeps routed handlers further up the tree, such as any
            // mouse handler on SlideCanvas, from also acting on it.
            handle.MouseLeftButtonDown += (s, e) =>
            {
                resizing = true;
                lastPt = e.GetPosition(SlideCanvas);
                handle.CaptureMouse();
                e.Handled = true;
            };
            handle.MouseMove += (s, e) =>
            {
                if (!resizing) return;
                var pos = e.GetPosition(SlideCanvas);
                double dX = pos.X - lastPt.X;
                double dY = pos.Y - lastPt.Y;

                // For a left-edge move with dX = -10 on Left 100 and Width 200, Left becomes 90
                // and Width 210, so the right edge stays at 300. Width and Height never go below
                // 20.
                if (tag.Contains('L'))
                {
                    model.Left += dX;
                    model.Width = Math.Max(20, model.Width - dX);
                }
                if (tag.Contains('R'))
                {
                    model.Width = Math.Max(20, model.Width + dX);
                }
                if (tag.Contains('T'))
                {
                    model.Top += dY;
                    model.Height = Math.Max(20, model.Height - dY);
                }
                if (tag.Contains('B'))
                {
                    model.Height = Math.Max(20, model.Height + dY);
                }
                // lastPt moves forward on each move, so each delta covers only the distance since
                // the previous event.
                lastPt = pos;
                _isModified = true;
                Place();
            };
            // Release rebuilds once: the canvas with new handles, the thumbnails, and a single
            // StateChanged for the whole resize.
            handle.MouseLeftButtonUp += (s, e) =>
            {
                resizing = false;
                handle.ReleaseMouseCapture();
                RenderMainSlide();
                RebuildThumbnails();
                NotifyStateChanged();
            };
            SlideCanvas.Children.Add(handle);
        }
    }

    /// <summary>
    /// Only a click whose OriginalSource is the canvas itself clears the selection. Clicks on
    /// shapes or handles bubble up with another source and are ignored here.
    /// </summary>
    private void OnCanvasBackgroundClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource == SlideCanvas)
        {
            _selectedShape = null;
            RenderMainSlide();
        }
    }

    /// <summary>
    /// F5 starts the show from the first slide and marks the key handled.
    /// </summary>
    private void OnWorkspacePreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F5)
        {
            StartSlideShow(fromStart: true);
            e.Handled = true;
            return;
        }

        // Delete removes the selected shape only when focus is not in a TextBox, so the key still
        // deletes characters while text is being edited.
        if (e.Key == Key.Delete && _selectedShape != null && !(Keyboard.FocusedElement is TextBox))
        {
            CurrentSlide.Shapes.Remove(_selectedShape);
            _selectedShape = null;
            _isModified = true;
            RefreshAll();
            NotifyStateChanged();
        }
    }
    #endregion

    #region スライド操作・図形挿入

    private void OnNewClick(object sender, RoutedEventArgs e) => NewDocument();
    private void OnOpenClick(object sender, RoutedEventArgs e) => ShowOpenDialog();
    private void OnSaveClick(object sender, RoutedEventArgs e) => Save();

    /// <summary>
    /// Offers to save unsaved work first, and if that is cancelled the dialog never opens. The
    /// all-files filter lets any file reach LoadFile.
    /// </summary>
    public void ShowOpenDialog()
    {
        if (!ConfirmClose()) return;
        var dialog = new OpenFileDialog { Filter = "PowerPoint プレゼンテーション (*.pptx;*.pptm;*.potx;*.ppt)|*.pptx;*.pptm;*.potx;*.ppt|すべて (*.*)|*.*" };
        if (dialog.ShowDialog() == true) LoadFile(dialog.FileName);
    }

    /// <summary>
    /// The new slide goes right after the current one and becomes current: with 3 slides and index
    /// 0 it is inserted at 1, and the index moves to 1. It starts with one title text box.
    /// </summary>
    private void OnAddSlideClick(object sender, RoutedEventArgs e)
    {
        var slide = new SlideModel { Title = $"スライド {_presentation.Slides.Count + 1}" };
        // Add standard title textbox
        slide.Shapes.Add(new SlideShapeModel
        {
            ShapeKind = ShapeKind.TextBox, Text = "タイトルを入力",
            Left = 60, Top = 40, Width = 840, Height = 70,
            FillColorHex = "Transparent", TextColorHex = "1E293B", FontSizePt = 32, IsBold = true
        });
        _presentation.Slides.Insert(_currentSlideIdx + 1, slide);
        _currentSlideIdx++;
        _selectedShape = null;
        _isModified = true;
        RefreshAll();
        NotifyStateChanged();
    }

    /// <summary>
    /// Copies the listed properties into new SlideShapeModel instances, so the copy's shapes move
    /// and resize separately from the source's. ImageData is the same byte array as in the source
    /// shape.
    /// </summary>
    private void OnDuplicateSlideClick(object sender, RoutedEventArgs e)
    {
        var src = CurrentSlide;
        var clone = new SlideModel { Title = src.Title + " (コピー)", BackgroundColorHex = src.BackgroundColorHex, Notes = src.Notes, Transition = src.Transition };
        foreach (var sh in src.Shapes)
            clone.Shapes.Add(new SlideShapeModel
            {
                ShapeKind = sh.ShapeKind, Text = sh.Text, Left = sh.Left, Top = sh.Top, Width = sh.Width, Height = sh.Height,
                FillColorHex = sh.FillColorHex, GradientEndColorHex = sh.GradientEndColorHex, OutlineColorHex = sh.OutlineColorHex, TextColorHex = sh.TextColorHex,
                FontSizePt = sh.FontSizePt, IsBold = sh.IsBold, ImageData = sh.ImageData,
                RotationDeg = sh.RotationDeg, Animation = sh.Animation, OutlineWidthPt = sh.OutlineWidthPt,
                AnimationDurationSec = sh.AnimationDurationSec, AnimationOrder = sh.AnimationOrder,
                WordArtPreset = sh.WordArtPreset, FontFamily = sh.FontFamily, WordArtHasShadow = sh.WordArtHasShadow,
                Table = sh.Table, Alignment = sh.Alignment
            });
        // The copy is inserted after the source and becomes current. The selection is not cleared;
        // RenderMainSlide draws no handles for a shape that is not on the new slide.
        _presentation.Slides.Insert(_currentSlideIdx + 1, clone);
        _currentSlideIdx++;
        _isModified = true;
        RefreshAll();
        NotifyStateChanged();
    }

    private void OnDeleteSlideClick(object sender, RoutedEventArgs e)
    {
        // The last remaining slide cannot be deleted, so at least one slide always stays.
        if (_presentation.Slides.Count <= 1) return;
        _presentation.Slides.RemoveAt(_currentSlideIdx);
        // Deleting the last of three slides (index 2) leaves two, and the clamp moves the index to
        // 1. Deleting any other slide keeps the index, which then points at the slide that
        // followed it.
        _currentSlideIdx = Math.Clamp(_currentSlideIdx, 0, _presentation.Slides.Count - 1);
        _selectedShape = null;
        _isModified = true;
        RefreshAll();
        NotifyStateChanged();
    }

    private void OnMoveSlideUpClick(object sender, RoutedEventArgs e)
    {
        // Removes the slide and reinserts it one position earlier, and the index follows it: a
        // slide at index 2 moves to index 1.
        if (_currentSlideIdx <= 0) return;
        var slide = CurrentSlide;
        _presentation.Slides.RemoveAt(_currentSlideIdx);
        _presentation.Slides.Insert(_currentSlideIdx - 1, slide);
        _currentSlideIdx--;
        _isModified = true;
        RefreshAll();
        NotifyStateChanged();
    }

    private void OnMoveSlideDownClick(object sender, RoutedEventArgs e)
    {
        // The last slide cannot move further down. Any other slide swaps places with the one after
        // it.
        if (_currentSlideIdx >= _presentation.Slides.Count - 1) return;
        var slide = CurrentSlide;
        _presentation.Slides.RemoveAt(_currentSlideIdx);
        _presentation.Slides.Insert(_currentSlideIdx + 1, slide);
        _currentSlideIdx++;
        _isModified = true;
        RefreshAll();
        NotifyStateChanged();
    }

    /// <summary>
    /// Bold is shown through RefreshAll, because the TextBox's font weight is set only when it is
    /// created.
    /// </summary>
    private void OnToggleShapeBold(object sender, RoutedEventArgs e)
    {
        if (_selectedShape == null) return;
        _selectedShape.IsBold = !_selectedShape.IsBold;
        _isModified = true;
        RefreshAll();
        NotifyStateChanged();
    }

    /// <summary>
    /// The new size comes from the chosen item's text, so "24" gives 24 pt, and content that is not
    /// a number is ignored. The null check covers selection events raised while the control is
    /// still being built.
    /// </summary>
    private void OnFontSizeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressSync || FontSizeCombo == null || _selectedShape == null) return;
        if (FontSizeCombo.SelectedItem is ComboBoxItem sz && double.TryParse(sz.Content?.ToString(), out double p))
        {
            _selectedShape.FontSizePt = p;
            _isModified = true;
            RefreshAll();
            NotifyStateChanged();
        }
    }

    private void OnFillColorSelected(object? s, string hex)
    {
        if (_selectedShape == null) return;
        // An empty colour from the picker means no fill and is stored as "Transparent", which
        // ConvertBrush and BuildShapeInnerVisual both draw as a transparent brush.
        _selectedShape.FillColorHex = string.IsNullOrEmpty(hex) ? "Transparent" : hex;
        _isModified = true;
        RefreshAll();
        NotifyStateChanged();
    }

    private void OnTextColorSelected(object? s, string hex)
    {
        if (_selectedShape == null) return;
        // An empty choice falls back to "000000". With no shape selected the choice is ignored.
        _selectedShape.TextColorHex = string.IsNullOrEmpty(hex) ? "000000" : hex;
        _isModified = true;
        RefreshAll();
        NotifyStateChanged();
    }

    /// <summary>
    /// Same removal as the Delete key, but with no text-focus check, since it comes from a button.
    /// </summary>
    private void OnDeleteShapeClick(object sender, RoutedEventArgs e)
    {
        if (_selectedShape == null) return;
        CurrentSlide.Shapes.Remove(_selectedShape);
        _selectedShape = null;
        _isModified = true;
        RefreshAll();
        NotifyStateChanged();
    }

    /// <summary>
    /// The new text box is selected at once, so its handles appear after the redraw.
    /// </summary>
    private void OnInsertTextBox(object sender, RoutedEventArgs e)
    {
        var tb = new SlideShapeModel { ShapeKind = ShapeKind.TextBox, Text = "テキストを入力", Left = 140, Top = 180, Width = 360, Height = 70, FillColorHex = "Transparent", TextColorHex = "1E293B", FontSizePt = 20 };
        CurrentSlide.Shapes.Add(tb);
        _selectedShape = tb;
        _isModified = true;
        RefreshAll();
        NotifyStateChanged();
    }

    private void OnInsertShapeTag(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string tag) return;
        // A Tag that is not a ShapeKind name falls back to Rectangle. The shape's first text is
        // the enum name itself, e.g. "Ellipse".
        if (!Enum.TryParse<ShapeKind>(tag, out var kind)) kind = ShapeKind.Rectangle;
        var sh = new SlideShapeModel { ShapeKind = kind, Text = kind.ToString(), Left = 220, Top = 150, Width = 220, Height = 140, FillColorHex = "185ABD", OutlineColorHex = "FFFFFF", TextColorHex = "FFFFFF", FontSizePt = 16 };
        CurrentSlide.Shapes.Add(sh);
        _selectedShape = sh;
        _isModified = true;
        RefreshAll();
        NotifyStateChanged();
    }

    /// <summary>
    /// Builds a 3×3 sample with a header row. BuildShapeInnerVisual draws the shape as a table
    /// because its Table has rows.
    /// </summary>
    private void OnInsertTableClick(object sender, RoutedEventArgs e)
    {
        var tbl = new SlideTableModel { RowCount = 3, ColumnCount = 3 };
        tbl.Rows.Add(new List<string> { "項目", "Q1", "Q2" });
        tbl.Rows.Add(new List<string> { "製品A", "120", "150" });
        tbl.Rows.Add(new List<string> { "製品B", "80", "110" });
        var shape = new SlideShapeModel { Left = 140, Top = 140, Width = 520, Height = 180, Table = tbl };
        CurrentSlide.Shapes.Add(shape);
        _selectedShape = shape;
        _isModified = true;
        RefreshAll();
        NotifyStateChanged();
    }

    private void OnInsertImageClick(object sender, RoutedEventArgs e)
    {
        var d = new OpenFileDialog { Filter = "画像ファイル (*.png;*.jpg;*.bmp)|*.png;*.jpg;*.bmp" };
        if (d.ShowDialog() != true) return;
        byte[] imageData;
        // A read failure is reported and nothing is added. Bytes that are read but cannot be
        // decoded are still stored and only fail, without a message, when drawn.
        try { imageData = File.ReadAllBytes(d.FileName); }
        catch (Exception ex)
        {
            MessageBox.Show("読み込みエラー:\n" + ex.Message, "JalraTia PowerPoint", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        var sh = new SlideShapeModel { Left = 180, Top = 120, Width = 340, Height = 240, ImageData = imageData };
        CurrentSlide.Shapes.Add(sh);
        _selectedShape = sh;
        _isModified = true;
        RefreshAll();
        NotifyStateChanged();
    }

    /// <summary>
    /// Cancelling the dialog inserts nothing. Otherwise the dialog's fill colour is stored as the
    /// shape's TextColorHex, matching how BuildShapeInnerVisual maps it back.
    /// </summary>
    private void OnInsertWordArtClick(object sender, RoutedEventArgs e)
    {
        var dlg = new WordArtDialog("DaldeTix") { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;

        var model = dlg.ResultModel;
        var shape = new SlideShapeModel
        {
            ShapeKind = ShapeKind.TextBox,
            WordArtPreset = model.Preset,
            WordArtHasShadow = model.HasShadow,
            FontFamily = model.FontFamily,
            Text = model.Text,
            Left = 180,
            Top = 180,
            Width = 600,
            Height = 140,
            FillColorHex = "Transparent",
            OutlineColorHex = model.OutlineColorHex,
            TextColorHex = model.FillColorHex,
            FontSizePt = model.FontSizePt,
            IsBold = true,
            Alignment = model.Alignment
        };
        CurrentSlide.Shapes.Add(shape);
        _selectedShape = shape;
        _isModified = true;
        RefreshAll();
        NotifyStateChanged();
    }

    /// <summary>
    /// Applies to every slide, not only the current one: backgrounds take the theme's background
    /// colour, text boxes take its title colour for their text, and every other shape takes its
    /// accent colour as fill. A Tag that is not a SlideThemeKind name changes nothing.
    /// </summary>
    private void OnApplyTheme(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string tag) return;
        if (!Enum.TryParse<SlideThemeKind>(tag, out var theme)) return;
        _presentation.ThemeKind = theme;

        // Themes without their own case here use the last triple.
        var (bgHex, titleColorHex, accentHex) = theme switch
        {
            SlideThemeKind.DarkProfessional => ("0F172A", "F8FAFC", "38BDF8"),
            SlideThemeKind.IndigoDark => ("F0F9FF", "0C4A6E", "0284C7"),
            SlideThemeKind.SunsetOrange => ("FFF7ED", "7C2D12", "EA580C"),
            SlideThemeKind.EmeraldGreen => ("ECFDF5", "064E3B", "059669"),
            SlideThemeKind.VioletPurple => ("F5F3FF", "4C1D95", "7C3AED"),
            SlideThemeKind.MinimalGray => ("F3F4F6", "111827", "4B5563"),
            SlideThemeKind.GoldenYellow => ("1C1917", "FEF3C7", "D97706"),
            _ => ("FFFFFF", "1F497D", "4472C4")
        };

        foreach (var sl in _presentation.Slides)
        {
            sl.BackgroundColorHex = bgHex;
            foreach (var sh in sl.Shapes)
            {
                if (sh.ShapeKind == ShapeKind.TextBox) sh.TextColorHex = titleColorHex;
                else sh.FillColorHex = accentHex;
            }
        }
        _isModified = true;
        RefreshAll();
        NotifyStateChanged();
    }

    /// <summary>
    /// An empty choice resets the background to "FFFFFF". Only the current slide changes.
    /// </summary>
    private void OnSlideBgSelected(object? s, string hex)
    {
        CurrentSlide.BackgroundColorHex = string.IsNullOrEmpty(hex) ? "FFFFFF" : hex;
        _isModified = true;
        RefreshAll();
        NotifyStateChanged();
    }

    /// <summary>
    /// A transition does not change what the editor draws, so the document is marked modified
    /// without RefreshAll. A Tag that does not parse as a SlideTransitionKind changes nothing.
    /// </summary>
    private void OnTransitionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressSync || TransitionCombo == null) return;
        if (TransitionCombo.SelectedItem is ComboBoxItem item && item.Tag is string tag)
        {
            if (Enum.TryParse<SlideTransitionKind>(tag, out var t))
            {
                CurrentSlide.Transition = t;
                _isModified = true;
                NotifyStateChanged();
            }
        }
    }

    /// <summary>
    /// The animation goes on the selected shape and controls when the slide show reveals it, not
    /// how the editor draws it, so no redraw follows.
    /// </summary>
    private void OnAnimationChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressSync || AnimationCombo == null || _selectedShape == null) return;
        if (AnimationCombo.SelectedItem is ComboBoxItem item && item.Tag is string tag)
        {
            if (Enum.TryParse<AnimationTypeKind>(tag, out var a))
            {
                _selectedShape.Animation = a;
                _isModified = true;
                NotifyStateChanged();
            }
        }
    }

    /// <summary>
    /// Suppressed while SyncControlsFromSlide writes the slide's notes into this box. Otherwise
    /// each change goes straight to the current slide's Notes.
    /// </summary>
    private void OnNotesChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressSync || NotesTextBox == null) return;
        CurrentSlide.Notes = NotesTextBox.Text;
        _isModified = true;
        NotifyStateChanged();
    }

    // Views
    private void OnViewNormalClick(object sender, RoutedEventArgs e) => SetViewMode(SlideViewModeKind.Normal);
    private void OnViewSorterClick(object sender, RoutedEventArgs e) => SetViewMode(SlideViewModeKind.SlideSorter);
    private void OnViewNotesClick(object sender, RoutedEventArgs e) => SetViewMode(SlideViewModeKind.NotesPage);
    private void OnViewReadingClick(object sender, RoutedEventArgs e) => SetViewMode(SlideViewModeKind.ReadingView);

    /// <summary>
    /// Sets the four view buttons first so that only the chosen one is checked, then switches
    /// between the normal grid and the sorter. Each named element is checked for null, so a call
    /// made before they are all assigned returns without touching them.
    /// </summary>
    public void SetViewMode(SlideViewModeKind mode)
    {
        _viewMode = mode;
        if (ViewNormalBtn != null) ViewNormalBtn.IsChecked = (mode == SlideViewModeKind.Normal);
        if (ViewSorterBtn != null) ViewSorterBtn.IsChecked = (mode == SlideViewModeKind.SlideSorter);
        if (ViewNotesBtn != null) ViewNotesBtn.IsChecked = (mode == SlideViewModeKind.NotesPage);
        if (ViewReadingBtn != null) ViewReadingBtn.IsChecked = (mode == SlideViewModeKind.ReadingView);

        if (NormalWorkspaceGrid == null || SlideSorterView == null) return;

        bool isSorter = (mode == SlideViewModeKind.SlideSorter);
        NormalWorkspaceGrid.Visibility = isSorter ? Visibility.Collapsed : Visibility.Visible;
        SlideSorterView.Visibility = isSorter ? Visibility.Visible : Visibility.Collapsed;

        if (isSorter)
        {
            RebuildSlideSorter();
            StatusText.Text = "スライド一覧表示 (ダブルクリックで編集に戻る)";
        }
        else
        {
            // Reading view hides the thumbnail column by setting its width to 0 and darkens the
            // stage behind the slide.
            bool readingView = (mode == SlideViewModeKind.ReadingView);
            bool notesView = (mode == SlideViewModeKind.NotesPage);

            // Target UI adjustment
            if (ThumbnailCol != null)
                ThumbnailCol.Width = readingView ? new GridLength(0) : new GridLength(210);
            if (ThumbnailPane != null)
                ThumbnailPane.Visibility = readingView ? Visibility.Collapsed : Visibility.Visible;

            if (StageContainerGrid != null)
                StageContainerGrid.Background = readingView ? new SolidColorBrush(Color.FromRgb(30, 41, 59)) : new SolidColorBrush(Color.FromRgb(229, 231, 235));

            if (NotesRow != null && NotesPane != null)
            {
                // Notes show in notes view whatever the toggle says, in normal view only when the
                // toggle is checked, and never in reading view. The row is star-sized in notes
                // view, 95 high when shown otherwise, and 0 when hidden.
                bool showNotes = notesView || (!readingView && (NotesPaneToggle?.IsChecked ?? false));
                NotesPane.Visibility = showNotes ? Visibility.Visible : Visibility.Collapsed;
                NotesRow.Height = notesView ? new GridLength(1.0, GridUnitType.Star) :
                                  (showNotes ? new GridLength(95) : new GridLength(0));
            }

            StatusText.Text = mode switch
            {
                SlideViewModeKind.NotesPage => "ノート表示",
                SlideViewModeKind.ReadingView => "閲覧表示",
                _ => "標準表示"
            };
        }
    }

    #endregion

    #region スライド ソーター表示

    /// <summary>
    /// Draws the same way as the thumbnail strip, but in a larger 256×144 box, about 0.267 of
    /// 960×540. RefreshAll calls it only while the sorter view is active.
    /// </summary>
    private void RebuildSlideSorter()
    {
        if (SlideSorterWrap == null) return;
        SlideSorterWrap.Children.Clear();

        for (int i = 0; i < _presentation.Slides.Count; i++)
        {
            int idx = i;
            var slide = _presentation.Slides[i];
            bool isSelected = idx == _currentSlideIdx;

            var canvas = new Canvas { Width = 960, Height = 540, Background = ConvertBrush(slide.BackgroundColorHex, Brushes.White), IsHitTestVisible = false };
            foreach (var s in slide.Shapes) canvas.Children.Add(BuildReadOnlyShapeVisual(s));

            var border = new Border
            {
                Width = 256, Height = 144,
                BorderBrush = isSelected ? new SolidColorBrush(Color.FromRgb(196, 62, 28)) : new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(isSelected ? 2.5 : 1),
                CornerRadius = new CornerRadius(6),
                Background = Brushes.White,
                Child = new Viewbox { Child = canvas }
            };

            var outerBorder = new Border
            {
                Margin = new Thickness(0, 0, 16, 16),
                Padding = new Thickness(8),
                CornerRadius = new CornerRadius(8),
                Background = Brushes.White,
                BorderBrush = isSelected ? new SolidColorBrush(Color.FromRgb(196, 62, 28)) : new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Child = new StackPanel
                {
                    Children =
                    {
                        border,
                        new TextBlock
                        {
                            Text = $"{idx + 1}. {slide.Title}",
                            FontSize = 12,
                            FontWeight = isSelected ? FontWeights.Bold : FontWeights.SemiBold,
                            Foreground = isSelected ? new SolidColorBrush(Color.FromRgb(196, 62, 28)) : new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                            Margin = new Thickness(2, 6, 2, 0),
                            TextTrimming = TextTrimming.CharacterEllipsis
                        }
                    }
                }
            };

            // A single click selects the slide and redraws, which rebuilds the sorter with the new
            // highlight. A click with ClickCount of 2 or more also switches back to the normal
            // view before the redraw.
            outerBorder.MouseLeftButtonDown += (_, ev) =>
            {
                _currentSlideIdx = idx;
                _selectedShape = null;
                if (ev.ClickCount >= 2)
                {
                    // ダブルクリックで標準表示に戻り編集
                    SetViewMode(SlideViewModeKind.Normal);
                }
                RefreshAll();
            };
            SlideSorterWrap.Children.Add(outerBorder);
        }
    }

    /// <summary>
    /// Ignored in the sorter and reading views; SetViewMode reads the toggle again when normal view
    /// returns, so the choice takes effect then.
    /// </summary>
    private void OnToggleNotesPane(object sender, RoutedEventArgs e)
    {
        if (_suppressSync || NotesPane == null || NotesPaneToggle == null || NotesRow == null) return;
        if (_viewMode == SlideViewModeKind.SlideSorter || _viewMode == SlideViewModeKind.ReadingView) return;

        bool showNotes = NotesPaneToggle.IsChecked ?? false;
        NotesPane.Visibility = showNotes ? Visibility.Visible : Visibility.Collapsed;
        NotesRow.Height = showNotes ? new GridLength(95) : new GridLength(0);
    }
    /// <summary>
    /// The slider value is a scale factor applied to both axes, and the label rounds it to a
    /// percentage: 1.25 shows "125%".
    /// </summary>
    private void OnZoomChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressSync || SlideZoomScale == null || ZoomLabel == null) return;
        SlideZoomScale.ScaleX = e.NewValue;
        SlideZoomScale.ScaleY = e.NewValue;
        ZoomLabel.Text = $"{Math.Round(e.NewValue * 100)}%";
    }

    #endregion

    #region スライドショー再生

    private void OnStartShowFromStart(object sender, RoutedEventArgs e) => StartSlideShow(fromStart: true);
    private void OnStartShowFromCurrent(object sender, RoutedEventArgs e) => StartSlideShow(fromStart: false);

    /// <summary>
    /// Opens a borderless, maximised, topmost window on black and blocks in ShowDialog until it
    /// closes. Slides are drawn on a 960×540 canvas that the Viewbox scales evenly to the screen,
    /// reading _presentation directly without editing it.
    /// </summary>
    private void StartSlideShow(bool fromStart)
    {
        int slideIdx = fromStart ? 0 : _currentSlideIdx;
        var win = new Window { WindowStyle = WindowStyle.None, WindowState = WindowState.Maximized, Background = Brushes.Black, Topmost = true };
        var canvas = new Canvas { Width = 960, Height = 540 };
        var vb = new Viewbox { Child = canvas, Stretch = Stretch.Uniform };
        win.Content = vb;

        // スライド段階表示: アニメーション効果ごとになるべく順次出現
        int revealStep = 0;

        // Draws the shapes in list order but leaves out animated shapes not yet revealed, using
        // each one's 1-based position among the animated shapes. With A (no animation), B
        // (animated), C (none) and D (animated), step 0 shows A and C, step 1 adds B and step 2
        // adds D.
        void RenderShow()
        {
            canvas.Children.Clear();
            var slide = _presentation.Slides[slideIdx];
            canvas.Background = ConvertBrush(slide.BackgroundColorHex, Brushes.White);

            var animatedShapes = slide.Shapes.Where(s => s.Animation != AnimationTypeKind.None).ToList();

            foreach (var s in slide.Shapes)
            {
                if (s.Animation == AnimationTypeKind.None || animatedShapes.IndexOf(s) + 1 <= revealStep)
                {
                    canvas.Children.Add(BuildReadOnlyShapeVisual(s));
                }
            }
        }

        void AdvanceStep()
        {
            // Each advance reveals the next animated shape. Once all are shown, it moves to the
            // next slide at step 0, and after the last slide it closes the window. A slide with no
            // animated shapes moves on at the first advance.
            int maxSteps = _presentation.Slides[slideIdx].Shapes.Count(s => s.Animation != AnimationTypeKind.None);
            if (revealStep < maxSteps)
            {
                revealStep++;
                RenderShow();
            }
            else
            {
                if (slideIdx + 1 < _presentation.Slides.Count)
                {
                    slideIdx++;
                    revealStep = 0;
                    RenderShow();
                }
                else win.Close();
            }
        }

        // A click or Right, Space, Down or Enter advances. Left, Up or Backspace go back a whole
        // slide and show it at step 0, so only its non-animated shapes appear; on the first slide
        // they do nothing. Escape closes the window.
        win.MouseLeftButtonDown += (_, _) => AdvanceStep();
        win.KeyDown += (_, ke) =>
        {
            if (ke.Key == Key.Right || ke.Key == Key.Space || ke.Key == Key.Down || ke.Key == Key.Enter)
            {
                AdvanceStep();
                return;
            }
            if (ke.Key == Key.Left || ke.Key == Key.Up || ke.Key == Key.Back)
            {
                if (slideIdx > 0)
                {
                    slideIdx--;
                    revealStep = 0;
                    RenderShow();
                }
                return;
            }
            if (ke.Key == Key.Escape) win.Close();
        };

        // The first slide is drawn before ShowDialog, which does not return until the window
        // closes.
        RenderShow();
        win.ShowDialog();
    }

    #endregion

    #region VBA エディタ・マクロ連携

    /// <summary>
    /// The IDE gets _presentation.VbaModules and the presentation itself. Its callback marks the
    /// document modified and redraws, so changes made by macros appear in the editor.
    /// </summary>
    private void OnOpenVbaIdeClick(object sender, RoutedEventArgs e)
    {
        var vbaWindow = new VbaIdeWindow(_presentation.VbaModules, null, null, _presentation, () =>
        {
            _isModified = true;
            RefreshAll();
            NotifyStateChanged();
        })
        {
            Owner = Window.GetWindow(this)
        };
        vbaWindow.ShowDialog();
    }

    /// <summary>
    /// With no modules, this opens the IDE instead of running anything. After a run that returns
    /// normally, the document is always marked modified and redrawn; an exception is shown in a
    /// message box and nothing is marked.
    /// </summary>
    private void OnRunFirstMacroClick(object sender, RoutedEventArgs e)
    {
        if (_presentation.VbaModules.Count == 0) { OnOpenVbaIdeClick(sender, e); return; }
        try
        {
            VbaEditorService.ExecuteSlideMacro(_presentation.VbaModules, null, _presentation);
            _isModified = true;
            RefreshAll();
            NotifyStateChanged();
        }
        catch (Exception ex)
        {
            MessageBox.Show("マクロエラー:\n" + ex.Message, "JalraTia VBA", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    #endregion

    #region ファイル > 情報 バックステージ連携

    /// <summary>
    /// The summary passed to the backstage shows the slide count and the theme name, and is rebuilt
    /// each time the backstage opens.
    /// </summary>
    private void OnOpenBackstageClick(object sender, RoutedEventArgs e)
    {
        Backstage.RefreshRecentList(_currentFilePath, $"スライド数: {_presentation.Slides.Count} / テーマ: {_presentation.ThemeKind}");
        Backstage.Visibility = Visibility.Visible;
    }

    private void OnBackstageClose(object? s, EventArgs e) => Backstage.Visibility = Visibility.Collapsed;
    private void OnBackstageNew(object? s, EventArgs e) => NewDocument();
    private void OnBackstageOpen(object? s, EventArgs e) => ShowOpenDialog();
    /// <summary>
    /// Slide documents are loaded here after ConfirmClose. Other kinds raise RequestOpenFile
    /// without touching this document.
    /// </summary>
    private void OnBackstageOpenRecent(object? s, string path)
    {
        var kind = RecentFilesService.DetectDocumentKind(path);
        if (kind == DocumentKind.Slide) { if (ConfirmClose()) LoadFile(path); }
        else RequestOpenFile?.Invoke(this, path);
    }
    private void OnBackstageSave(object? s, EventArgs e) => Save();
    private void OnBackstageSaveAs(object? s, EventArgs e) => SaveAs();
    /// <summary>
    /// Prints the SlideCanvas visual, which holds only the current slide (including any selection
    /// handles on it), under DocumentTitle.
    /// </summary>
    private void OnBackstagePrint(object? s, EventArgs e)
    {
        var dlg = new System.Windows.Controls.PrintDialog();
        if (dlg.ShowDialog() == true) dlg.PrintVisual(SlideCanvas, DocumentTitle);
    }
    /// <summary>
    /// Writes a copy to the chosen path without taking it over: the current path, the modified flag
    /// and the recent list stay as they were. The default name is "export.ppt".
    /// </summary>
    private void OnBackstageExport(object? s, EventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = "PowerPoint 97-2003 (*.ppt)|*.ppt|PowerPoint プレゼンテーション (*.pptx)|*.pptx", FileName = "export.ppt" };
        if (dialog.ShowDialog() != true) return;
        try { Core.PowerPoint.PresentationIO.Save(_presentation, dialog.FileName); }
        catch (Exception ex)
        {
            MessageBox.Show("保存エラー:\n" + ex.Message, "JalraTia PowerPoint", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Accepts hex with or without a leading '#', so "1E3A8A" and "#1E3A8A" both become "#1E3A8A".
    /// Null, blank or "Transparent" give a transparent brush rather than the fallback, which is
    /// used only when parsing throws.
    /// </summary>
    private static Brush ConvertBrush(string? hex, Brush fallback)
    {
        if (string.IsNullOrWhiteSpace(hex) || hex.Equals("Transparent", StringComparison.OrdinalIgnoreCase)) return Brushes.Transparent;
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#" + hex.TrimStart('#'))!); }
        catch { return fallback; }
    }

    #endregion

    #region Office アドインタブ（スライド）連携

    /// <summary>
    /// Only hides the pane; nothing is unloaded here.
    /// </summary>
    private void OnCloseAddinPane(object? sender, EventArgs e)
    {
        AddinHostPane.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// async void is the event-handler form. The manager gets one callback that refills the ribbon
    /// buttons and one that launches an add-in with no command.
    /// </summary>
    private async void OnAddinManagerClick(object sender, RoutedEventArgs e)
    {
        await AddinRibbonHelper.OpenManagerAsync(
            this,
            Core.Addins.OfficeHostKind.Slide,
            RefreshAddinRibbon,
            launchedEntry => LaunchSlideAddin(launchedEntry, null));
    }

    /// <summary>
    /// Rebuilds the slide add-in buttons in AddinButtonsPanel, passing the RibbonButtonStyle
    /// resource if it is found and null otherwise. Each button launches its entry with its command.
    /// </summary>
    private void RefreshAddinRibbon()
    {
        AddinRibbonHelper.PopulateButtons(
            AddinButtonsPanel,
            Core.Addins.OfficeHostKind.Slide,
            TryFindResource("RibbonButtonStyle") as Style,
            (entry, cmd) => LaunchSlideAddin(entry, cmd));
    }

    /// <summary>
    /// Web add-ins open in the side pane. Other entries go to TryRunVbaAddin with a runner that
    /// executes macros against _presentation, and only a true result marks the document modified
    /// and redraws it.
    /// </summary>
    private async Task LaunchSlideAddin(Core.Addins.OfficeAddinEntry entry, Core.Addins.OfficeAddinCommandModel? cmd)
    {
        if (entry.Kind == Core.Addins.OfficeAddinKind.Web)
        {
            AddinHostPane.Visibility = Visibility.Visible;
            await AddinHostPane.LoadAddinAsync(entry, cmd);
            return;
        }
        if (AddinRibbonHelper.TryRunVbaAddin(entry, mods => VbaEditorService.ExecuteSlideMacro(mods, null, _presentation)))
        {
            _isModified = true;
            RefreshAll();
            NotifyStateChanged();
        }
    }

    #endregion
}
