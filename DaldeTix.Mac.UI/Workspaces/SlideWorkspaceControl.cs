/*
 * Hosts the editing workspace for a slide presentation: it keeps the loaded presentation model,
 * the current slide index, the selected shape and the modified flag, and redraws the canvas,
 * thumbnails and side controls from them. New, load and save paths replace or write the model
 * through PresentationIO and then call RefreshAll and NotifyStateChanged so the host window
 * updates its title and state. Shapes are drawn twice, as interactive visuals on the main canvas
 * and as read-only copies scaled into the thumbnail list. Dragging a shape moves only its visual
 * while the pointer moves, and the slide and thumbnails are rebuilt once on release.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DaldeTix.Core.Common;
using DaldeTix.Core.Models;
using DaldeTix.Core.PowerPoint;
using DaldeTix.Mac.UI.Controls;
using DaldeTix.Mac.UI.Platform;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DaldeTix.Mac.UI.Workspaces
{
    public partial class SlideWorkspaceControl : UserControl, IDocumentWorkspace
    {
        private PresentationModel _presentation;
        /// <summary>
        /// May run past the slide list; CurrentSlide clamps it before indexing.
        /// </summary>
        private int _currentSlideIdx;
        private SlideShapeModel? _selectedShape;
        private string _currentFilePath;
        private bool _isModified;
        /// <summary>
        /// Starts true so it is already set while InitializeComponent builds the controls; the
        /// first SyncControlsFromSlide, reached through RefreshAll at the end of the constructor,
        /// clears it.
        /// </summary>
        private bool _suppressSync;
        private SlideViewModeKind _viewMode;

        /// <summary>
        /// Pointer position on SlideCanvas at the last move event, so each move applies only the
        /// delta since the previous one.
        /// </summary>
        private Point _dragStart;
        private bool _isDraggingShape;

        public DocumentKind Kind => DocumentKind.PowerPoint;

        public string DocumentTitle
        {
            get
            {
                if (!string.IsNullOrEmpty(_currentFilePath)) return Path.GetFileName(_currentFilePath);
                return _presentation.Title;
            }
        }

        public string? CurrentFilePath => _currentFilePath;
        public bool IsModified => _isModified;
        public SlideViewModeKind ViewMode => _viewMode;

        public event EventHandler? StateChanged;
        public event EventHandler<string>? RequestOpenFile;

        /// <summary>
        /// With no slides this returns a new SlideModel that is not in the presentation, so reads
        /// get defaults and nothing written to it is kept.
        /// </summary>
        private SlideModel CurrentSlide => _presentation.Slides.Count > 0 ? _presentation.Slides[Math.Clamp(_currentSlideIdx, 0, _presentation.Slides.Count - 1)] : new SlideModel();

        public SlideWorkspaceControl()
        {
            _presentation = new PresentationModel();
            _currentFilePath = string.Empty;
            _suppressSync = true;

            InitializeComponent();

            // Tunnel routing lets the workspace see key presses before the focused child control,
            // such as a text box, handles them.
            AddHandler(KeyDownEvent, (object? s, KeyEventArgs ke) => OnWorkspaceKeyDown(s, ke), Avalonia.Interactivity.RoutingStrategies.Tunnel);

            AddinHostPane.AttachBridge(new SlideAddinBridge(
                () => _presentation,
                () => _currentSlideIdx,
                () =>
                {
                    // Post queues the refresh on the UI thread, so the add-in bridge may call back
                    // from any thread and the controls are only touched there.
                    Dispatcher.UIThread.Post(() =>
                    {
                        _isModified = true;
                        RefreshAll();
                        NotifyStateChanged();
                    });
                }));

            RefreshAddinRibbon();
            RefreshAll();
            // Cleared after the initial refresh so a fresh workspace does not count as having
            // unsaved changes.
            _isModified = false;
        }

        public async Task NewDocumentAsync()
        {
            // Returns early when the user cancels or a requested save fails, leaving the current
            // presentation untouched.
            if (!await ConfirmCloseAsync()) return;
            _presentation = new PresentationModel();
            _currentSlideIdx = 0;
            _selectedShape = null;
            _currentFilePath = string.Empty;
            _isModified = false;
            RefreshAll();
            NotifyStateChanged();
        }

        public bool LoadFile(string filePath)
        {
            if (!File.Exists(filePath)) return false;
            try
            {
                _presentation = PresentationIO.Load(filePath);
                // One blank slide is added so the canvas and counter always have a slide to show.
                if (_presentation.Slides.Count == 0) _presentation.Slides.Add(new SlideModel());
                _currentSlideIdx = 0;
                _selectedShape = null;
                // A template keeps no file path, so the next SaveAsync goes through SaveAsAsync
                // instead of writing over the template; the recent-files list still records the
                // template path.
                _currentFilePath = Path.GetExtension(filePath).Equals(".potx", StringComparison.OrdinalIgnoreCase) ? string.Empty : filePath;
                _isModified = false;
                RecentFilesService.AddRecent(filePath, DocumentKind.PowerPoint);
                RefreshAll();
                NotifyStateChanged();
                StatusText.Text = "読み込み完了: " + Path.GetFileName(filePath);
                return true;
            }
            catch (Exception ex)
            {
                MacDialogHelper.ShowMessageAsync(this, "JalraTia PowerPoint", "読み込みエラー:\n" + ex.Message, DialogButtonsKind.Ok, DialogIconKind.Error);
                return false;
            }
        }

        public Task<bool> SaveAsync()
        {
            // An empty path means the document was never saved or came from a template.
            if (string.IsNullOrEmpty(_currentFilePath)) return SaveAsAsync();
            return SaveToPathAsync(_currentFilePath);
        }

        public async Task<bool> SaveAsAsync()
        {
            // Offers the current file name when there is one, otherwise a default name.
            string defaultName = string.IsNullOrEmpty(_currentFilePath) ? "Presentation1.pptx" : Path.GetFileName(_currentFilePath);
            string? path = await MacDialogHelper.SaveFileAsync(this, "名前を付けて保存", defaultName, "pptx",
                ("PowerPoint プレゼンテーション", new[] { "pptx" }),
                ("マクロ有効", new[] { "pptm" }),
                ("PowerPoint 97-2003", new[] { "ppt" }),
                ("PowerPoint テンプレート", new[] { "potx" }));
            // A null or empty path means the dialog was cancelled; nothing is written.
            if (string.IsNullOrEmpty(path)) return false;
            return await SaveToPathAsync(path);
        }

        /// <summary>
        /// On failure the previous path and the modified flag stay as they were, so the document
        /// still counts as unsaved.
        /// </summary>
        private async Task<bool> SaveToPathAsync(string path)
        {
            try
            {
                PresentationIO.Save(_presentation, path);
                _currentFilePath = path;
                _isModified = false;
                RecentFilesService.AddRecent(path, DocumentKind.PowerPoint);
                NotifyStateChanged();
                StatusText.Text = $"保存しました: {Path.GetFileName(path)} ({DateTime.Now:HH:mm:ss})";
                return true;
            }
            catch (Exception ex)
            {
                await MacDialogHelper.ShowMessageAsync(this, "JalraTia PowerPoint", "保存エラー:\n" + ex.Message, DialogButtonsKind.Ok, DialogIconKind.Error);
                return false;
            }
        }

        public async Task<bool> ConfirmCloseAsync()
        {
            if (!_isModified) return true;
            var result = await MacDialogHelper.ShowMessageAsync(this, "JalraTia PowerPoint", $"'{DocumentTitle}' の変更内容を保存しますか？", DialogButtonsKind.YesNoCancel, DialogIconKind.Question);
            // Yes succeeds only if the save succeeds, so a cancelled Save As dialog or a write
            // error keeps the document open; No discards changes and any other answer cancels.
            if (result == DialogResultKind.Yes) return await SaveAsync();
            return result == DialogResultKind.No;
        }

        private void NotifyStateChanged() => StateChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// RenderMainSlide runs before SyncControlsFromSlide, and the sorter is rebuilt only while
        /// that view is showing.
        /// </summary>
        private void RefreshAll()
        {
            RenderMainSlide();
            RebuildThumbnails();
            if (_viewMode == SlideViewModeKind.SlideSorter) RebuildSlideSorter();
            SyncControlsFromSlide();
        }

        private void SyncControlsFromSlide()
        {
            // Kept set while the combo boxes and notes box are filled from the model; the finally
            // block clears it even if a step throws.
            _suppressSync = true;
            try
            {
                SlideModel slide = CurrentSlide;
                NotesTextBox.Text = slide.Notes;
                SlideCounterText.Text = $"スライド {_currentSlideIdx + 1} / {_presentation.Slides.Count}";

                // Items are matched by comparing their Tag text with the enum name; if none
                // matches, the previous selection stays.
                foreach (var item in TransitionCombo.Items.OfType<ComboBoxItem>())
                {
                    if (item.Tag?.ToString() == slide.Transition.ToString())
                    {
                        TransitionCombo.SelectedItem = item;
                        break;
                    }
                }

                // With no shape selected the animation combo keeps whatever it showed before.
                if (_selectedShape != null)
                {
                    foreach (var item in AnimationCombo.Items.OfType<ComboBoxItem>())
                    {
                        if (item.Tag?.ToString() == _selectedShape.Animation.ToString())
                        {
                            AnimationCombo.SelectedItem = item;
                            break;
                        }
                    }
                }
            }
            finally { _suppressSync = false; }
        }

        private void RebuildThumbnails()
        {
            ThumbnailStack.Children.Clear();
            for (int i = 0; i < _presentation.Slides.Count; i++)
            {
                // Copied per iteration so each click handler keeps its own slide index.
                int idx = i;
                SlideModel slide = _presentation.Slides[i];
                bool isSelected = idx == _currentSlideIdx;

                // Shapes are laid out on a 960x540 canvas in slide coordinates and the Viewbox
                // scales it into the 176x99 frame, about 0.183 on both axes, so the thumbnail
                // keeps the 16:9 shape without recalculating positions.
                var virtualCanvas = new Canvas { Width = 960, Height = 540, Background = ConvertBrush(slide.BackgroundColorHex, Brushes.White), IsHitTestVisible = false };
                foreach (SlideShapeModel shape in slide.Shapes)
                {
                    virtualCanvas.Children.Add(BuildReadOnlyShapeVisual(shape));
                }

                var thumbFrame = new Border
                {
                    Width = 176, Height = 99,
                    BorderBrush = isSelected ? new SolidColorBrush(Color.FromRgb(196, 62, 28)) : new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                    BorderThickness = new Thickness(isSelected ? 2.5 : 1),
                    CornerRadius = new CornerRadius(4),
                    Child = new Viewbox { Child = virtualCanvas }
                };

                var cellPanel = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0, 0, 0, 10), Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand) };
                cellPanel.Children.Add(thumbFrame);
                cellPanel.Children.Add(new TextBlock { Text = $"{idx + 1}. {slide.Title}", FontSize = 11, FontWeight = isSelected ? FontWeight.Bold : FontWeight.Normal, Foreground = isSelected ? new SolidColorBrush(Color.FromRgb(196, 62, 28)) : new SolidColorBrush(Color.FromRgb(55, 65, 81)), TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, Margin = new Thickness(2, 3, 2, 0) });

                cellPanel.PointerPressed += (_, e) =>
                {
                    _currentSlideIdx = idx;
                    _selectedShape = null;
                    // A double click also switches back to the normal view, for example from the
                    // slide sorter.
                    if (e.ClickCount >= 2)
                    {
                        SetViewMode(SlideViewModeKind.Normal);
                    }
                    // Clearing the selection above means the new slide starts with no adorner and
                    // an unchanged animation combo.
                    RefreshAll();
                };

                ThumbnailStack.Children.Add(cellPanel);
            }
        }

        private void RenderMainSlide()
        {
            SlideCanvas.Children.Clear();
            SlideModel slide = CurrentSlide;
            SlideCanvas.Background = ConvertBrush(slide.BackgroundColorHex, Brushes.White);

            foreach (SlideShapeModel shape in slide.Shapes)
            {
                SlideCanvas.Children.Add(CreateInteractiveShapeVisual(shape));
            }

            // A selection left over from another slide is not drawn on this one.
            if (_selectedShape != null && slide.Shapes.Contains(_selectedShape))
            {
                DrawSelectionAdorner(_selectedShape);
            }
        }

        private Control BuildReadOnlyShapeVisual(SlideShapeModel model)
        {
            // Width and height are at least 16, so a zero-size shape still gets a visible box.
            var container = new Border
            {
                Width = Math.Max(16, model.Width),
                Height = Math.Max(16, model.Height),
                Background = Brushes.Transparent
            };
            Canvas.SetLeft(container, model.Left); Canvas.SetTop(container, model.Top);
            // Rotation turns the box about its centre, matching the interactive visual.
            if (model.RotationDeg != 0) { container.RenderTransformOrigin = RelativePoint.Center; container.RenderTransform = new RotateTransform(model.RotationDeg); }
            container.Child = BuildShapeInnerVisual(model, false);
            return container;
        }

        private Control CreateInteractiveShapeVisual(SlideShapeModel model)
        {
            // Compared by reference, so only the exact model instance that was clicked is
            // highlighted.
            bool isSelected = model == _selectedShape;
            var container = new Border
            {
                Width = Math.Max(16, model.Width),
                Height = Math.Max(16, model.Height),
                BorderBrush = isSelected ? new SolidColorBrush(Color.FromRgb(196, 62, 28)) : Brushes.Transparent,
                BorderThickness = new Thickness(isSelected ? 1.8 : 0),
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.SizeAll),
                Tag = model
            };
            Canvas.SetLeft(container, model.Left); Canvas.SetTop(container, model.Top);
            if (model.RotationDeg != 0) { container.RenderTransformOrigin = RelativePoint.Center; container.RenderTransform = new RotateTransform(model.RotationDeg); }
            container.Child = BuildShapeInnerVisual(model, true);

            container.PointerPressed += (_, e) =>
            {
                _selectedShape = model;
                _dragStart = e.GetPosition(SlideCanvas);
                _isDraggingShape = true;
                // Capturing keeps move and release events coming to this container even when the
                // pointer leaves it.
                e.Pointer.Capture(container);
                SyncControlsFromSlide();   // 作り直しは離したときに一度だけ（作り直すとキャプチャした図形が外れる）
            };

            container.PointerMoved += (_, e) =>
            {
                // Moves that arrive before a press, or after another shape took the selection, are
                // ignored.
                if (!_isDraggingShape || _selectedShape != model) return;
                Point cur = e.GetPosition(SlideCanvas);
                // Position is clamped at zero; for example Left 10 with a pointer delta of -25
                // gives max(0, -15) = 0, and the extra distance is lost because the start point
                // still advances to the pointer.
                model.Left = Math.Max(0, model.Left + cur.X - _dragStart.X);
                model.Top = Math.Max(0, model.Top + cur.Y - _dragStart.Y);
                _dragStart = cur;
                _isModified = true;
                // Only this container is moved during the drag; the full redraw waits for release.
                Canvas.SetLeft(container, model.Left); Canvas.SetTop(container, model.Top);
            };

            container.PointerReleased += (_, e) =>
            {
                // A release without a drag in progress does nothing, so a click without a prior
                // press never triggers a rebuild.
                if (_isDraggingShape)
                {
                    _isDraggingShape = false;
                    e.Pointer.Capture(null);
                    RenderMainSlide();
                    RebuildThumbnails();
                    // Raised here rather than on each move, so the host sees the modified flag
                    // once per drag.
                    NotifyStateChanged();
                }
            };

            return container;
        }
    }
}
