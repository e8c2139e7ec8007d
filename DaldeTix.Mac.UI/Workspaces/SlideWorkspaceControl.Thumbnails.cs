/*
 * Builds three pieces of the slide workspace: a sidebar of slide thumbnail cards, an interactive
 * wrapper for each shape on the main slide, and a full-screen presenter window. The thumbnail
 * cards and shape wrappers share _currentSlideIdx and _selectedShape. Pointer and text events
 * change the SlideShapeModel position, size and text directly and set _isModified. During a drag,
 * RenderMainSlide is called on each move, while RebuildThumbnails and NotifyStateChanged run only
 * when the drag ends. The presenter keeps its own slide index and reveal step, so moving through
 * the slides there leaves the editor's current slide unchanged.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DaldeTix.Core.Ai;
using DaldeTix.Core.Forms;
using DaldeTix.Core.Pdf;
using DaldeTix.Core.PowerPoint;
using DaldeTix.Core.PowerPoint.Collaboration;
using DaldeTix.Core.Scripts;
using DaldeTix.Core.Styles;
using DaldeTix.Core.Pdf.Annotations;
using DaldeTix.Core.Pdf.EditSessions;
using DaldeTix.AppCore.Pdf;
using DaldeTix.Session;
using DaldeTix.Mac.UI.Rendering;
using DaldeTix.Mac.UI.Services;
using DaldeTix.Mac.UI.Scripting;
using Avalonia.Platform;

namespace DaldeTix.Mac.UI.Workspaces;

public partial class SlideWorkspaceControl : UserControl, IDocumentWorkspace
{
    #region 左サイドバーの構築

    private void RebuildThumbnails()
    {
        // Every card is created again from scratch, so the old cards and their event handlers are
        // dropped together each time this method runs.
        ThumbnailPanel.Children.Clear();
        for (int i = 0; i < _presentation.Slides.Count; i++)
        {
            // A copy is needed because the for variable i is shared by all iterations. Without it,
            // every click handler would read Slides.Count after the loop ends.
            int idx = i;
            var slide = _presentation.Slides[idx];
            var isSelected = idx == _currentSlideIdx;

            var card = new Border
            {
                Width = 136, Height = 76,
                Background = ConvertBrush(slide.BackgroundColorHex, Brushes.White),
                BorderBrush = isSelected ? new SolidColorBrush(Color.Parse("#1a6ef8")) : new SolidColorBrush(Color.Parse("#cccccc")),
                BorderThickness = isSelected ? new Thickness(3) : new Thickness(1),
                CornerRadius = new CornerRadius(2),
                ClipToBounds = true,
                Cursor = new Cursor(StandardCursorType.Hand)
            };

            // The canvas holds each shape visual at the shape's own coordinates. The card's
            // ClipToBounds cuts off whatever falls outside its 136 by 76 area.
            var thumbCanvas = new Canvas { Width = 800, Height = 450 };

            foreach (var model in slide.Shapes)
            {
                thumbCanvas.Children.Add(BuildReadOnlyShapeVisual(model));
            }

            // Click selection & double click (Normal view)
            card.PointerPressed += (_, e) => 
            {
                // Clicking a card clears the shape selection, because the selected shape belongs
                // to the slide that was current before. A double click also switches to the Normal
                // view before RefreshAll runs.
                _currentSlideIdx = idx;
                _selectedShape = null;
                if (e.ClickCount >= 2)
                {
                    SetViewMode(SlideViewModeKind.Normal);
                }
                RefreshAll();
            };

            var slideLabelText = new TextBlock { Text = (idx + 1).ToString(), FontSize = 11, Foreground = isSelected ? new SolidColorBrush(Color.Parse("#1a6ef8")) : Brushes.Gray, FontWeight = isSelected ? FontWeight.Bold : FontWeight.Normal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // IsHitTestVisible is false so that clicks on the slide-number badge still reach the
            // card's PointerPressed handler.
            var numberBadge = new Border { Background = new SolidColorBrush(Color.Parse("#00000080")), CornerRadius = new CornerRadius(8), Padding = new Thickness(4,0,4,0), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(4), Child = slideLabelText, IsHitTestVisible = false };
            card.Child = new Panel { Children = { thumbCanvas, numberBadge } };

            ThumbnailPanel.Children.Add(card);
        }
    }

    #endregion

    #region 中央大ペインの構築（編集／スクリプト切替）

    private Border BuildEditableShapeWrapper(SlideShapeModel model)
    {
        var isSelected = _selectedShape == model;

        // インタラクティブなコンテナ
        var container = new Border
        {
            Width = Math.Max(10, model.Width),
            Height = Math.Max(10, model.Height),
            Background = isSelected ? new SolidColorBrush(Color.Parse("#0d1a6ef8")) : Brushes.Transparent,
            BorderBrush = isSelected ? new SolidColorBrush(Color.Parse("#1a6ef8")) : Brushes.Transparent,
            BorderThickness = isSelected ? new Thickness(2) : new Thickness(1),
            Cursor = new Cursor(StandardCursorType.SizeAll)
        };

        // The wrapper is placed at the model's coordinates, and its size is never below 10 by 10,
        // so an empty or zero-sized shape can still be grabbed.
        Canvas.SetLeft(container, model.Left);
        Canvas.SetTop(container, model.Top);

        // ドラッグ移動
        container.PointerPressed += (_, e) =>
        {
            _selectedShape = model;
            // _dragStart is stored in SlideCanvas coordinates, and capturing the pointer keeps the
            // move and release events coming to this container even when the pointer leaves it.
            _dragStart = e.GetPosition(SlideCanvas);
            _isDraggingShape = true;
            e.Pointer.Capture(container);
            RenderMainSlide();
            SyncControlsFromSlide();
        };

        container.PointerMoved += (_, e) =>
        {
            if (_isDraggingShape && _selectedShape == model)
            {
                var pt = e.GetPosition(SlideCanvas);
                // The delta is measured from the previous move, not from the press, because
                // _dragStart is updated after each step. The position is clamped at 0, so with
                // Left 10 a move of -30 gives 0.
                model.Left = Math.Max(0, model.Left + (pt.X - _dragStart.X));
                model.Top = Math.Max(0, model.Top + (pt.Y - _dragStart.Y));
                _dragStart = pt;
                _isModified = true;
                RenderMainSlide();
            }
        };

        container.PointerReleased += (_, e) =>
        {
            if (_isDraggingShape)
            {
                _isDraggingShape = false;
                e.Pointer.Capture(null);
                // Thumbnails are rebuilt only once per drag, on release, and not on every move.
                RebuildThumbnails();
                NotifyStateChanged();
            }
        };

        // Picture, audio and video shapes show their read-only visual with hit testing turned off,
        // so presses fall through to the container and start a drag. Every other kind gets an
        // editable TextBox.
        if (model.Kind == ShapeKindType.Picture || model.Kind == ShapeKindType.AudioObject || model.Kind == ShapeKindType.VideoObject)
        {
            var visualWrapper = BuildReadOnlyShapeVisual(model);
            visualWrapper.IsHitTestVisible = false;
            container.Child = visualWrapper;
        }
        else
        {
            var textbox = new TextBox
            {
                Text = model.Text,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = new SolidColorBrush(Color.Parse("#" + (model.TextColorHex.Length == 6 ? model.TextColorHex : "000000"))),
                FontSize = model.FontSize,
                FontWeight = model.IsBold ? FontWeight.Bold : FontWeight.Normal,
                FontStyle = model.IsItalic ? FontStyle.Italic : FontStyle.Normal,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                AcceptsReturn = true,
                MinWidth = 20,
                MinHeight = 20
            };

            // Thumbnails are rebuilt when the box loses focus, not on each keystroke.
            textbox.LostFocus += (_, _) => RebuildThumbnails();

            textbox.TextChanged += (_, _) =>
            {
                model.Text = textbox.Text ?? string.Empty;
                _isModified = true;
                // The first shape of the current slide is treated as its title. Only the first
                // line of its text is copied, so "Intro\nmore" becomes the title "Intro".
                if (model == CurrentSlide.Shapes.FirstOrDefault())
                {
                    CurrentSlide.Title = model.Text.Split('\n')[0];
                }
                NotifyStateChanged();
            };

            container.Child = textbox;
        }

        if (isSelected)
        {
            var content = container.Child;
            // The content is detached from the border before it is added to the overlay panel,
            // because an Avalonia control can have only one parent.
            container.Child = null;
            var handleLayer = new Canvas();
            var overlay = new Panel();
            if (content is not null) overlay.Children.Add(content);
            overlay.Children.Add(handleLayer);
            container.Child = overlay;

            // There are eight handles: corners, top and bottom centres, and middle left and right.
            // Each tag's letters choose the edges that its drag changes.
            var tags = new[] { "TL", "TC", "TR", "ML", "MR", "BL", "BC", "BR" };
            foreach (var tag in tags)
            {
                var handle = new Avalonia.Controls.Shapes.Rectangle
                {
                    Width = 8, Height = 8,
                    Fill = new SolidColorBrush(Color.Parse("#1a6ef8")),
                    Stroke = Brushes.White,
                    StrokeThickness = 1,
                    Cursor = new Cursor(tag is "TL" or "BR" ? StandardCursorType.TopLeftCorner :
                             tag is "TR" or "BL" ? StandardCursorType.TopRightCorner :
                             tag == "TC" || tag == "BC" ? StandardCursorType.SizeNorthSouth :
                             StandardCursorType.SizeWestEast)
                };

                // Each handle has its own drag flag and last point, captured by its closures, so
                // the handles do not share any state.
                var handleDrag = false;
                var resizeLastPt = default(Point);

                handle.PointerPressed += (_, e) =>
                {
                    handleDrag = true;
                    resizeLastPt = e.GetPosition(SlideCanvas);
                    e.Pointer.Capture(handle);
                    // Marking the press as handled stops it from bubbling up to the container,
                    // which would otherwise start a move drag as well.
                    e.Handled = true;
                };

                handle.PointerMoved += (_, e) =>
                {
                    if (!handleDrag) return;
                    var currentPt = e.GetPosition(SlideCanvas);
                    var dx = currentPt.X - resizeLastPt.X;
                    var dy = currentPt.Y - resizeLastPt.Y;

                    // A left or top edge moves the origin by the delta and shrinks the size by the
                    // same amount, while right and bottom edges only grow the size. Dragging TL by
                    // (5, 3) on a 100 by 50 shape adds 5 to Left and 3 to Top, giving a size of 95
                    // by 47. Width and height are clamped at a minimum of 20.
                    if (tag.Contains('L'))
                    {
                        model.Left += dx;
                        model.Width = Math.Max(20, model.Width - dx);
                    }
                    if (tag.Contains('R'))
                    {
                        model.Width = Math.Max(20, model.Width + dx);
                    }
                    if (tag.Contains('T'))
                    {
                        model.Top += dy;
                        model.Height = Math.Max(20, model.Height - dy);
                    }
                    if (tag.Contains('B'))
                    {
                        model.Height = Math.Max(20, model.Height + dy);
                    }

                    resizeLastPt = currentPt;
                    _isModified = true;
                    RenderMainSlide();
                };

                handle.PointerReleased += (_, e) =>
                {
                    handleDrag = false;
                    e.Pointer.Capture(null);
                    RebuildThumbnails();
                    NotifyStateChanged();
                };

                var sz = 8;
                // Positions are relative to the wrapper, and sz / 2 is the integer 4, so each
                // handle is centred on its edge point. For a width of 100, TC sits at (46, -4).
                Point pos = tag switch
                {
                    "TL" => new Point(-sz / 2, -sz / 2),
                    "TC" => new Point(model.Width / 2 - sz / 2, -sz / 2),
                    "TR" => new Point(model.Width - sz / 2, -sz / 2),
                    "ML" => new Point(-sz / 2, model.Height / 2 - sz / 2),
                    "MR" => new Point(model.Width - sz / 2, model.Height / 2 - sz / 2),
                    "BL" => new Point(-sz / 2, model.Height - sz / 2),
                    "BC" => new Point(model.Width / 2 - sz / 2, model.Height - sz / 2),
                    "BR" => new Point(model.Width - sz / 2, model.Height - sz / 2),
                    _ => default
                };
                Canvas.SetLeft(handle, pos.X);
                Canvas.SetTop(handle, pos.Y);
                handleLayer.Children.Add(handle);
            }
        }

        return container;
    }

    #endregion

    #region フルスクリーンプレゼンテーション実行 (F5)

    private Task ShowPresenterViewAsync()
    {
        // Once _isPresenting is set, a later call returns a completed task without opening another
        // window.
        if (_isPresenting) return Task.CompletedTask;
        _isPresenting = true;

        // The presenter works on a local copy of the index, so moving through slides here never
        // changes _currentSlideIdx.
        int slideIdx = _currentSlideIdx;
        var win = new Window
        {
            Title = "Presentation",
            WindowState = WindowState.FullScreen,
            Background = Brushes.Black,
            Topmost = true,
            CanResize = false
        };

        var canvas = new Canvas { Background = Brushes.White };
        win.Content = new Grid
        {
            Children =
            {
                canvas,
                new TextBlock
                {
                    Text = "Esc: End | Right arrow or Enter: Next animation / Next slide",
                    Foreground = Brushes.LightGray,
                    FontSize = 11,
                    Margin = new Thickness(15),
                    VerticalAlignment = VerticalAlignment.Bottom,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    TextAlignment = TextAlignment.Center,
                    IsHitTestVisible = false
                }
            }
        };

        // revealStep counts how many animated shapes on the slide are visible, and 0 means none of
        // them are shown yet.
        int revealStep = 0;

        void RenderPresenter()
        {
            canvas.Children.Clear();
            var slide = _presentation.Slides[slideIdx];
            canvas.Background = ConvertBrush(slide.BackgroundColorHex, Brushes.White);

            var animatedShapes = slide.Shapes.Where(s => s.Animation != AnimationTypeKind.None).ToList();
            foreach (var model in slide.Shapes)
            {
                // Shapes with no animation are always drawn. The animated shape at position k in
                // the animated list appears once revealStep is at least k + 1, so with three
                // animated shapes and revealStep 2, only the first two are shown.
                if (model.Animation == AnimationTypeKind.None || animatedShapes.IndexOf(model) + 1 <= revealStep)
                {
                    canvas.Children.Add(BuildReadOnlyShapeVisual(model));
                }
            }
        }

        void AdvanceStep()
        {
            var animatedCount = _presentation.Slides[slideIdx].Shapes.Count(s => s.Animation != AnimationTypeKind.None);
            // Each step reveals one more animated shape. Once all of them are visible, the next
            // step moves to the next slide with revealStep at 0. After the last slide, the step
            // closes the window.
            if (revealStep < animatedCount)
            {
                revealStep++;
                RenderPresenter();
            }
            else if (slideIdx + 1 < _presentation.Slides.Count)
            {
                slideIdx++;
                revealStep = 0;
                RenderPresenter();
            }
            else
            {
                win.Close();
            }
        }

        canvas.PointerPressed += (_, __) => AdvanceStep();

        win.KeyDown += (_, ke) =>
        {
            if (ke.Key is Key.Enter or Key.Space or Key.Right or Key.Down)
            {
                AdvanceStep();
            }
            else if (ke.Key is Key.Back or Key.Left or Key.Up)
            {
                // Going back does nothing on the first slide. Otherwise it shows the previous
                // slide with revealStep reset to 0, which hides its animated shapes again.
                if (slideIdx > 0)
                {
                    slideIdx--;
                    revealStep = 0;
                    RenderPresenter();
                }
            }
            else if (ke.Key == Key.Escape)
            {
                win.Close();
            }
        };

        RenderPresenter();
        // The first slide is rendered before the window opens, and the returned task is the one
        // from ShowDialog with the control's root window as owner.
        return win.ShowDialog(VisualRoot as Window);
    }

    #endregion
}
