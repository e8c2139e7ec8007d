/*
 * Ribbon, view and backstage handlers for the slide workspace edit the in-memory presentation and
 * the on-screen panes. Most editing handlers share one tail: change the model, set _isModified,
 * redraw with RefreshAll, then call NotifyStateChanged. The insert commands build a new
 * SlideShapeModel, append it to the current slide's Shapes and make it the selected shape. View
 * switching resizes grid columns and rows and toggles panes. The slide sorter, both full-screen
 * shows and PDF export all draw shapes through BuildReadOnlyShapeVisual and colours through
 * ConvertBrush. Macro, add-in and backstage commands pass work to dialog helpers, PresentationIO
 * and VbaEditorService, then refresh when the model may have changed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DaldeTix.Core.Models;
using DaldeTix.Core.PowerPoint;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DaldeTix.Mac.UI.Controls;

namespace DaldeTix.Mac.UI.Workspaces;

public partial class SlideWorkspaceControl : UserControl, IDocumentWorkspace
{
    /// <summary>
    /// Needs a Button sender whose Tag is a string; any other sender or tag type leaves the slide
    /// untouched.
    /// </summary>
    private void OnInsertShapeTag(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not string tag) return;

        // A tag that matches no member, such as "Foo", becomes Rectangle instead of cancelling the
        // insert. Enum.TryParse also accepts numeric strings, so a tag like "7" yields that
        // numeric value even if no member has it.
        if (!Enum.TryParse(tag, out ShapeKind shape)) shape = ShapeKind.Rectangle;

        var newShape = new SlideShapeModel
        {
            ShapeKind = shape,
            Text = shape.ToString(),
            Left = 220, Top = 150, Width = 220, Height = 140,
            FillColorHex = "185ABD", OutlineColorHex = "FFFFFF", TextColorHex = "FFFFFF", FontSizePt = 16
        };
        
        // Appending puts the shape last, and the read-only renderers here add children in Shapes
        // order, so the new shape draws above the others.
        CurrentSlide.Shapes.Add(newShape);
        // The selection is set before RefreshAll, so the new shape is already the selected one
        // when the redraw runs.
        _selectedShape = newShape;
        _isModified = true;
        RefreshAll();
        NotifyStateChanged();
    }

    private void OnInsertTableClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // RowCount and ColumnCount are set by hand to match the three rows of three cells added
        // below; keep them in step if the sample data changes.
        var table = new SlideTableModel { RowCount = 3, ColumnCount = 3 };
        table.Rows.Add(new List<string> { "項目", "Q1", "Q2" });
        table.Rows.Add(new List<string> { "製品A", "120", "150" });
        table.Rows.Add(new List<string> { "製品B", "80", "110" });

        // A shape with a Table set and no ShapeKind given keeps whatever default the model
        // supplies for ShapeKind.
        var newShape = new SlideShapeModel
        {
            Left = 140, Top = 140, Width = 520, Height = 180, Table = table
        };
        CurrentSlide.Shapes.Add(newShape);
        _selectedShape = newShape;
        _isModified = true;
        RefreshAll();
        NotifyStateChanged();
    }

    private async void OnInsertImageClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // An empty result means the user cancelled. Only the first returned path is used.
        var paths = await Platform.MacDialogHelper.OpenFilesAsync(this, "画像を挿入", false, ("画像ファイル", new[] { "png", "jpg", "jpeg", "bmp" }));
        if (paths.Count == 0) return;

        byte[] bytes;
        // The whole file is read into memory at once. On a read failure an error box is shown and
        // the slide is not changed.
        try { bytes = File.ReadAllBytes(paths[0]); }
        catch (Exception ex)
        {
            await Platform.MacDialogHelper.ShowMessageAsync(this, "JalraTia PowerPoint", "読み込みエラー:\n" + ex.Message, Platform.DialogButtonsKind.Ok, Platform.DialogIconKind.Error);
            return;
        }
        var newShape = new SlideShapeModel
        {
            Left = 180, Top = 120, Width = 340, Height = 240,
            ImageData = bytes
        };
        CurrentSlide.Shapes.Add(newShape);
        _selectedShape = newShape;
        _isModified = true;
        RefreshAll();
        NotifyStateChanged();
    }

    private async void OnInsertWordArtClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The dialog needs a Window to own it; if this control is not hosted in one, the command
        // does nothing.
        var win = TopLevel.GetTopLevel(this) as Window;
        if (win == null) return;

        var dlg = new Controls.WordArtDialog("DaldeTix");
        var res = await dlg.ShowDialog<bool?>(win);
        
        // Both false and null count as cancel; null is what a dialog closed without a result
        // returns.
        if (res != true) return;

        var wa = dlg.ResultModel;
        // The word-art fill colour becomes the text colour, and the box itself gets "Transparent",
        // which ConvertBrush turns into a transparent brush rather than a parsed colour.
        var newShape = new SlideShapeModel
        {
            ShapeKind = ShapeKind.TextBox,
            WordArtPreset = wa.Preset,
            WordArtHasShadow = wa.HasShadow,
            FontFamily = wa.FontFamily,
            Text = wa.Text,
            Left = 180, Top = 180, Width = 600, Height = 140,
            FillColorHex = "Transparent",
            OutlineColorHex = wa.OutlineColorHex,
            TextColorHex = wa.FillColorHex,
            FontSizePt = wa.FontSizePt,
            IsBold = true,
            Alignment = wa.Alignment
        };

        CurrentSlide.Shapes.Add(newShape);
        _selectedShape = newShape;
        _isModified = true;
        RefreshAll();
        NotifyStateChanged();
    }

    /// <summary>
    /// Applies a theme to the whole presentation, not just to the current slide.
    /// </summary>
    private void OnApplyTheme(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not string tag) return;
        // An unknown tag leaves everything unchanged, unlike the shape insert handler, which falls
        // back to a default.
        if (!Enum.TryParse(tag, out SlideThemeKind themeKind)) return;

        // The kind is stored before colours are chosen. Any kind not listed in the switch,
        // including the default theme, gets the last triple.
        _presentation.ThemeKind = themeKind;
        string bgHex, titleHex, accentHex;
        switch (themeKind)
        {
            case SlideThemeKind.Dark: (bgHex, titleHex, accentHex) = ("0F172A", "F8FAFC", "38BDF8"); break;
            case SlideThemeKind.Sky: (bgHex, titleHex, accentHex) = ("F0F9FF", "0C4A6E", "0284C7"); break;
            case SlideThemeKind.Amber: (bgHex, titleHex, accentHex) = ("FFF7ED", "7C2D12", "EA580C"); break;
            case SlideThemeKind.Emerald: (bgHex, titleHex, accentHex) = ("ECFDF5", "064E3B", "059669"); break;
            case SlideThemeKind.Violet: (bgHex, titleHex, accentHex) = ("F5F3FF", "4C1D95", "7C3AED"); break;
            case SlideThemeKind.Monochrome: (bgHex, titleHex, accentHex) = ("F3F4F6", "111827", "4B5563"); break;
            case SlideThemeKind.Retro: (bgHex, titleHex, accentHex) = ("1C1917", "FEF3C7", "D97706"); break;
            default: (bgHex, titleHex, accentHex) = ("FFFFFF", "1F497D", "4472C4"); break;
        }

        // Every slide is overwritten, replacing backgrounds and colours set by hand. Text boxes
        // take the title colour; every other shape, including tables and images, gets the accent
        // colour as its fill.
        foreach (var slide in _presentation.Slides)
        {
            slide.BackgroundColorHex = bgHex;
            foreach (var shape in slide.Shapes)
            {
                if (shape.ShapeKind == ShapeKind.TextBox) shape.TextColorHex = titleHex;
                else shape.FillColorHex = accentHex;
            }
        }
        _isModified = true;
        RefreshAll();
        NotifyStateChanged();
    }

    private void OnSlideBgSelected(object s, string hex)
    {
        // A null or empty choice resets the slide to "FFFFFF" instead of storing an empty colour.
        CurrentSlide.BackgroundColorHex = string.IsNullOrEmpty(hex) ? "FFFFFF" : hex;
        _isModified = true;
        RefreshAll();
        NotifyStateChanged();
    }

    private void OnTransitionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignored while _suppressSync is set, so assigning the combo's selection from code does
        // not write back into the slide.
        if (_suppressSync || TransitionCombo == null) return;
        
        // The item's Tag names the transition; an item without a parsable tag changes nothing.
        // There is no RefreshAll call because only the slide show reads Transition.
        if (TransitionCombo.SelectedItem is ComboBoxItem item && item.Tag is string tag && Enum.TryParse(tag, out SlideTransitionKind trans))
        {
            CurrentSlide.Transition = trans;
            _isModified = true;
            NotifyStateChanged();
        }
    }

    private void OnAnimationChanged(object sender, SelectionChangedEventArgs e)
    {
        // The animation belongs to a shape, so nothing happens while no shape is selected.
        if (_suppressSync || AnimationCombo == null || _selectedShape == null) return;

        if (AnimationCombo.SelectedItem is ComboBoxItem item && item.Tag is string tag && Enum.TryParse(tag, out AnimationTypeKind anim))
        {
            _selectedShape.Animation = anim;
            _isModified = true;
            NotifyStateChanged();
        }
    }

    private void OnNotesChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressSync || NotesTextBox == null) return;
        if (CurrentSlide.Notes == (NotesTextBox.Text ?? string.Empty)) return; // TextChanged は遅れて届くので、変化のない通知は無視する
        // Null text is stored as an empty string, which matches the comparison above, so a switch
        // between null and empty is not counted as an edit.
        CurrentSlide.Notes = NotesTextBox.Text ?? string.Empty;
        _isModified = true;
        NotifyStateChanged();
    }

    private void OnViewNormalClick(object sender, Avalonia.Interactivity.RoutedEventArgs e) => SetViewMode(SlideViewModeKind.Normal);
    private void OnViewSorterClick(object sender, Avalonia.Interactivity.RoutedEventArgs e) => SetViewMode(SlideViewModeKind.SlideSorter);
    private void OnViewNotesClick(object sender, Avalonia.Interactivity.RoutedEventArgs e) => SetViewMode(SlideViewModeKind.NotesPage);
    private void OnViewReadingClick(object sender, Avalonia.Interactivity.RoutedEventArgs e) => SetViewMode(SlideViewModeKind.ReadingView);

    /// <summary>
    /// Switches between the four views by showing or hiding the stage grid, the sorter, the
    /// thumbnail column and the notes row.
    /// </summary>
    public void SetViewMode(SlideViewModeKind mode)
    {
        _viewMode = mode;
        // The check states are set first, even if the layout parts are not loaded yet, so the four
        // buttons behave like one radio group.
        if(ViewNormalBtn != null) ViewNormalBtn.IsChecked = mode == SlideViewModeKind.Normal;
        if(ViewSorterBtn != null) ViewSorterBtn.IsChecked = mode == SlideViewModeKind.SlideSorter;
        if(ViewNotesBtn != null) ViewNotesBtn.IsChecked = mode == SlideViewModeKind.NotesPage;
        if(ViewReadingBtn != null) ViewReadingBtn.IsChecked = mode == SlideViewModeKind.ReadingView;

        // If the main grids are not available yet, only _viewMode and the buttons change.
        if (NormalWorkspaceGrid == null || SlideSorterView == null) return;

        bool isSorter = mode == SlideViewModeKind.SlideSorter;
        NormalWorkspaceGrid.IsVisible = !isSorter;
        SlideSorterView.IsVisible = isSorter;

        if (isSorter)
        {
            RebuildSlideSorter();
            if(StatusText != null) StatusText.Text = "スライド一覧表示 (ダブルクリックで編集に戻る)";
            return;
        }

        bool isReading = mode == SlideViewModeKind.ReadingView;
        bool isNotesPage = mode == SlideViewModeKind.NotesPage;

        // Column 0 holds the thumbnails: 210 wide normally, collapsed to 0 in reading view.
        if (NormalWorkspaceGrid.ColumnDefinitions.Count >= 1)
        {
            NormalWorkspaceGrid.ColumnDefinitions[0].Width = isReading ? new GridLength(0) : new GridLength(210);
        }
        if (ThumbnailPane != null) ThumbnailPane.IsVisible = !isReading;
        
        if (StageContainerGrid != null)
        {
            StageContainerGrid.Background = isReading ? new SolidColorBrush(Color.FromRgb(30, 41, 59)) : new SolidColorBrush(Color.FromRgb(229, 231, 235));
            
            if (StageContainerGrid.RowDefinitions.Count >= 2)
            {
                if (NotesPane != null)
                {
                    // The notes page always shows notes, reading view never does, and normal view
                    // follows the toggle button.
                    bool showNotes = isNotesPage || (!isReading && NotesPaneToggle?.IsChecked == true);
                    NotesPane.IsVisible = showNotes;
                    
                    // In notes-page mode, row 1 takes a star share of the height. Otherwise it is
                    // 95 when notes are shown and 0 when hidden; for example, normal view with the
                    // toggle checked gives 95.
                    StageContainerGrid.RowDefinitions[1].Height = isNotesPage ? new GridLength(1, GridUnitType.Star) : 
                                                                  (showNotes ? new GridLength(95) : new GridLength(0));
                }
            }
        }

        if (StatusText != null) StatusText.Text = mode switch
        {
            SlideViewModeKind.NotesPage => "ノート表示",
            SlideViewModeKind.ReadingView => "閲覧表示",
            _ => "標準表示"
        };
    }

    /// <summary>
    /// Discards and rebuilds every card on each call, so the highlight follows the current
    /// _currentSlideIdx.
    /// </summary>
    private void RebuildSlideSorter()
    {
        if (SlideSorterWrap == null) return;
        SlideSorterWrap.Children.Clear();

        for (int i = 0; i < _presentation.Slides.Count; i++)
        {
            // A per-iteration copy, so each card's click handler captures its own slide index and
            // not the shared loop variable.
            int idx = i;
            var slide = _presentation.Slides[idx];
            bool isActive = idx == _currentSlideIdx;

            // The slide is drawn at full 960 by 540 and shrunk by the Viewbox to fit the 256 by
            // 144 card, roughly a 0.27 scale. Hit testing is off so clicks reach the outer border.
            var previewCanvas = new Canvas { Width = 960, Height = 540, Background = ConvertBrush(slide.BackgroundColorHex, Brushes.White), IsHitTestVisible = false };
            foreach (var shape in slide.Shapes) previewCanvas.Children.Add(BuildReadOnlyShapeVisual(shape));

            var thumbBorder = new Border
            {
                Width = 256, Height = 144,
                BorderBrush = isActive ? new SolidColorBrush(Color.FromRgb(196, 62, 28)) : new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(isActive ? 2.5 : 1.0), CornerRadius = new CornerRadius(6), Background = Brushes.White,
                Child = new Viewbox { Child = previewCanvas }
            };

            var outerBorder = new Border
            {
                Margin = new Thickness(0, 0, 16, 16), Padding = new Thickness(8), CornerRadius = new CornerRadius(8),
                Background = Brushes.White,
                BorderBrush = isActive ? new SolidColorBrush(Color.FromRgb(196, 62, 28)) : new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                Cursor = new Cursor(StandardCursorType.Hand)
            };

            var vbox = new StackPanel();
            vbox.Children.Add(thumbBorder);
            vbox.Children.Add(new TextBlock
            {
                Text = $"{idx + 1}. {slide.Title}", FontSize = 12.0,
                FontWeight = isActive ? FontWeight.Bold : FontWeight.SemiBold,
                Foreground = isActive ? new SolidColorBrush(Color.FromRgb(196, 62, 28)) : new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                Margin = new Thickness(2, 6, 2, 0), TextTrimming = TextTrimming.CharacterEllipsis
            });
            outerBorder.Child = vbox;

            // A single click makes this slide current and clears the shape selection. A double
            // click (ClickCount of 2 or more) also returns to normal view before RefreshAll.
            outerBorder.PointerPressed += (_, e) =>
            {
                _currentSlideIdx = idx;
                _selectedShape = null;
                if (e.ClickCount >= 2) SetViewMode(SlideViewModeKind.Normal);
                RefreshAll();
            };
            SlideSorterWrap.Children.Add(outerBorder);
        }
    }

    /// <summary>
    /// Shows or hides the notes row from the toggle, but only in normal or notes-page view; sorter
    /// and reading view keep their own layout.
    /// </summary>
    private void OnToggleNotesPane(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_suppressSync || NotesPane == null || NotesPaneToggle == null || StageContainerGrid == null) return;

        if (_viewMode == SlideViewModeKind.SlideSorter || _viewMode == SlideViewModeKind.ReadingView) return;

        bool vis = NotesPaneToggle.IsChecked == true;
        NotesPane.IsVisible = vis;
        StageContainerGrid.RowDefinitions[1].Height = vis ? new GridLength(95) : new GridLength(0);
    }

    private void OnZoomChanged(object sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (_suppressSync || SlideZoomHost == null || ZoomLabel == null) return;
        // A LayoutTransform is used so that the scaled size takes part in layout. A value of 1.25
        // scales both axes by 1.25, and the label reads "125%".
        SlideZoomHost.LayoutTransform = new ScaleTransform(e.NewValue, e.NewValue);
        ZoomLabel.Text = $"{Math.Round(e.NewValue * 100)}%";
    }

    private void OnStartShowFromStart(object sender, Avalonia.Interactivity.RoutedEventArgs e) => StartSlideShow(true);
    private void OnStartShowFromCurrent(object sender, Avalonia.Interactivity.RoutedEventArgs e) => StartSlideShow(false);

    private void StartSlideShow(bool fromStart)
    {
        var win = TopLevel.GetTopLevel(this) as Window;
        // Starts at slide 0 or at the slide being edited; slideIdx and revealStep are locals
        // shared by the nested functions and the key and pointer handlers below.
        int slideIdx = fromStart ? 0 : _currentSlideIdx;
        
        // The show runs in its own borderless, topmost, full-screen window; the Viewbox scales the
        // 960 by 540 canvas uniformly to the screen.
        var showWin = new Window { SystemDecorations = SystemDecorations.None, WindowState = WindowState.FullScreen, Background = Brushes.Black, Topmost = true, Focusable = true };
        var showCanvas = new Canvas { Width = 960, Height = 540 };
        var vbox = new Viewbox { Child = showCanvas, Stretch = Stretch.Uniform };
        showWin.Content = vbox;

        // Counts how many delayed shapes on the current slide have been revealed; every slide
        // change sets it back to 0.
        int revealStep = 0;

        // Adds exactly one child per shape, in Shapes order, so a child's index equals its shape's
        // index in Shapes; Advance relies on this.
        void ShowSlide()
        {
            var cur = _presentation.Slides[slideIdx];
            showCanvas.Background = ConvertBrush(cur.BackgroundColorHex, Brushes.White);
            showCanvas.Children.Clear();

            foreach(var shape in cur.Shapes)
            {
                var vis = BuildReadOnlyShapeVisual(shape);
                // Shapes with an animation other than None and DisplayAtOnce start hidden at
                // opacity 0 and appear one at a time in Advance.
                if (shape.Animation != AnimationTypeKind.None && shape.Animation != AnimationTypeKind.DisplayAtOnce)
                {
                    vis.Opacity = 0;
                    showCanvas.Children.Add(vis);
                }
                else
                {
                    vis.Opacity = 1;
                    showCanvas.Children.Add(vis);
                }
            }

            // 遷移アニメーション
            double opacity = 0.0;
            // The timer fires immediately and then every 30 ms on a pool thread, adding 0.1 each
            // tick, so opacity reaches 1.0 after about ten ticks (about 300 ms). The UI change is
            // posted to the dispatcher, and only slides with a transition fade.
            System.Threading.Timer? timer = null;
            timer = new System.Threading.Timer(_ =>
            {
                opacity += 0.1;
                if (opacity >= 1.0) opacity = 1.0;
                Dispatcher.UIThread.Post(() =>
                {
                    if (cur.Transition != SlideTransitionKind.None) showCanvas.Opacity = opacity;
                });
                // The timer variable is declared before it is assigned, so the callback can
                // dispose its own timer once it reaches full opacity.
                if (opacity >= 1.0) timer?.Dispose();
            }, null, 0, 30);
        }

        void Advance()
        {
            var cur = _presentation.Slides[slideIdx];
            // With two delayed shapes, the first two advances reveal them in Shapes order and the
            // third moves to the next slide.
            int invisBase = cur.Shapes.Count(s => s.Animation != AnimationTypeKind.None && s.Animation != AnimationTypeKind.DisplayAtOnce);
            if (revealStep < invisBase)
            {
                // アニメーション出現
                var target = cur.Shapes.Where(s => s.Animation != AnimationTypeKind.None && s.Animation != AnimationTypeKind.DisplayAtOnce).ElementAt(revealStep);
                // The shape's index in Shapes locates its visual among the canvas children.
                var vis = showCanvas.Children[cur.Shapes.IndexOf(target)];
                vis.Opacity = 1.0;
                revealStep++;
            }
            else if (slideIdx < _presentation.Slides.Count - 1)
            {
                slideIdx++;
                revealStep = 0;
                ShowSlide();
            }
            else
            {
                // Advancing past the last step of the last slide ends the show.
                showWin.Close();
            }
        }

        showWin.PointerPressed += (_, e) =>
        {
            // Only a left-button press advances; other buttons are ignored.
            if (e.GetCurrentPoint(showWin).Properties.IsLeftButtonPressed)
            {
                Advance();
            }
        };

        showWin.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape || e.Key == Key.Q) showWin.Close();
            if (e.Key == Key.Right || e.Key == Key.Space || e.Key == Key.Down) Advance(); // スライド推進
            if (e.Key == Key.Left || e.Key == Key.Up)
            {
                // Going back restarts that slide from step 0; ShowSlide hides its delayed shapes
                // again. Nothing happens on the first slide.
                if (slideIdx > 0) { slideIdx--; revealStep = 0; ShowSlide(); }
            }
        };

        ShowSlide();
        // Opens modal over the owning window when there is one, otherwise as a free window.
        if (win != null) showWin.ShowDialog(win);
        else showWin.Show();
    }

    #region フルスクリーンプレゼンテーション実行 (F5)

    /// <summary>
    /// Set while a presenter window is open, so a second request returns at once; the Closed
    /// handler clears it.
    /// </summary>
    private bool _isPresenting;

    /// <summary>
    /// The returned task is discarded; the window runs on its own and clears _isPresenting through
    /// its Closed handler.
    /// </summary>
    private void OnStartPresenterView(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => _ = ShowPresenterViewAsync();

    private Task ShowPresenterViewAsync()
    {
        if (_isPresenting) return Task.CompletedTask;
        // Needs a Window as the visual root to own the modal; otherwise nothing opens and the flag
        // stays false.
        if (VisualRoot is not Window owner) return Task.CompletedTask;
        _isPresenting = true;

        int slideIdx = _currentSlideIdx;
        var win = new Window
        {
            Title = "Presentation",
            WindowState = WindowState.FullScreen,
            Background = Brushes.Black,
            Topmost = true,
            CanResize = false, Focusable = true
        };
        win.Closed += (_, _) => _isPresenting = false;

        // Unlike StartSlideShow, no Viewbox wraps this canvas, so shapes are placed at the
        // screen's own scale.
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
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                    TextAlignment = TextAlignment.Center,
                    IsHitTestVisible = false
                }
            }
        };

        int revealStep = 0;

        // Rebuilds the canvas from scratch on each step. Only shapes with Animation None appear at
        // once; DisplayAtOnce counts as delayed here. The k-th delayed shape (1-based) is shown
        // once revealStep is at least k, so revealStep 1 shows only the first.
        void RenderPresenter()
        {
            canvas.Children.Clear();
            var slide = _presentation.Slides[slideIdx];
            canvas.Background = ConvertBrush(slide.BackgroundColorHex, Brushes.White);

            var animatedShapes = slide.Shapes.Where(s => s.Animation != AnimationTypeKind.None).ToList();
            foreach (var model in slide.Shapes)
            {
                if (model.Animation == AnimationTypeKind.None || animatedShapes.IndexOf(model) + 1 <= revealStep)
                {
                    canvas.Children.Add(BuildReadOnlyShapeVisual(model));
                }
            }
        }

        void AdvanceStep()
        {
            // Uses the same filter as RenderPresenter, so each advance reveals one more shape
            // until all are visible, then moves on.
            var animatedCount = _presentation.Slides[slideIdx].Shapes.Count(s => s.Animation != AnimationTypeKind.None);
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

        // Any pointer button on the canvas advances; there is no button check as in
        // StartSlideShow.
        canvas.PointerPressed += (_, __) => AdvanceStep();

        win.KeyDown += (_, ke) =>
        {
            if (ke.Key is Key.Enter or Key.Space or Key.Right or Key.Down)
            {
                AdvanceStep();
            }
            else if (ke.Key is Key.Back or Key.Left or Key.Up)
            {
                // Backspace, Left or Up goes to the previous slide and restarts it from step 0;
                // nothing happens on the first slide.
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
        // The returned task completes when the presenter window closes.
        return win.ShowDialog(owner);
    }

    #endregion

    private async void OnOpenVbaIdeClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var win = TopLevel.GetTopLevel(this) as Window;
        if (win == null) return;
        // The callback marks the document modified and redraws; when it is invoked is up to the
        // IDE window.
        var ide = new Controls.VbaIdeWindow(_presentation.VbaModules, null, null, _presentation, () =>
        {
            _isModified = true;
            RefreshAll();
            NotifyStateChanged();
        });
        await ide.ShowDialog(win);
    }

    private async void OnRunFirstMacroClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // With no modules there is nothing to run, so the macro editor opens instead.
        if (_presentation.VbaModules.Count == 0)
        {
            OnOpenVbaIdeClick(sender, e);
            return;
        }
        try
        {
            // Any run that returns without throwing marks the document modified and redraws; an
            // exception only shows its message.
            DaldeTix.Core.VBA.VbaEditorService.ExecuteSlideMacro(_presentation.VbaModules, null, _presentation);
            _isModified = true;
            RefreshAll();
            NotifyStateChanged();
        }
        catch (Exception ex)
        {
            await Platform.MacDialogHelper.ShowMessageAsync(this, "JalraTia VBA", 
                $"マクロエラー:\n{ex.Message}",
                Platform.DialogButtonsKind.Ok, Platform.DialogIconKind.Error);
        }
    }

    /// <summary>[バックステージ同期]</summary>
    private void OnOpenBackstageClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The status line passed to the recent list shows the slide count and the current theme
        // kind.
        Backstage.RefreshRecentList(_currentFilePath, $"スライド数: {_presentation.Slides.Count} / テーマ: {_presentation.ThemeKind}");
        Backstage.IsVisible = true;
    }
    private void OnBackstageClose(object? s, EventArgs e) => Backstage.IsVisible = false;
    private async void OnBackstageNew(object? s, EventArgs e) => await NewDocumentAsync();
    private async void OnBackstageOpen(object? s, EventArgs e) => await ShowOpenDialogAsync();
    private async void OnBackstageOpenRecent(object? s, string path)
    {
        // Files detected as presentations load here after ConfirmCloseAsync agrees. Any other kind
        // is passed out through RequestOpenFile for the host to handle.
        var kind = Core.Common.RecentFilesService.DetectDocumentKind(path);
        if (kind == DocumentKind.PowerPoint)
        {
            if (await ConfirmCloseAsync()) LoadFile(path);
        }
        else RequestOpenFile?.Invoke(this, path);
    }
    private async void OnBackstageSave(object? s, EventArgs e) => await SaveAsync();
    private async void OnBackstageSaveAs(object? s, EventArgs e) => await SaveAsAsync();

    private void OnBackstagePrint(object? s, EventArgs e)
    {
        // Only SlideCanvas is passed to the print helper, and its returned message becomes the
        // status text.
        StatusText.Text = Platform.MacPrintHelper.PrintViaMacPreview(new Control[] { SlideCanvas }, DocumentTitle);
    }

    private async void OnBackstageExport(object? s, EventArgs e)
    {
        // The suggested name is DocumentTitle with its extension replaced, for example "Deck.pptx"
        // becomes "Deck.pdf".
        var target = await Platform.MacDialogHelper.SaveFileAsync(this, "エクスポート", System.IO.Path.ChangeExtension(DocumentTitle, ".pdf"), "pdf",
            ("PDF文書", new[] { "pdf" }),
            ("PowerPoint プレゼンテーション", new[] { "pptx" }),
            ("マクロ有効", new[] { "pptm" }),
            ("PowerPoint 97-2003", new[] { "ppt" }),
            ("PowerPoint テンプレート", new[] { "potx" }));
        if (string.IsNullOrEmpty(target)) return;

        // Any extension other than .pdf (case ignored) is written by PresentationIO.Save, and a
        // failure shows an error box.
        if (!System.IO.Path.GetExtension(target).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            try { PresentationIO.Save(_presentation, target); }
            catch (Exception ex)
            {
                await Platform.MacDialogHelper.ShowMessageAsync(this, "JalraTia PowerPoint", "保存エラー:\n" + ex.Message, Platform.DialogButtonsKind.Ok, Platform.DialogIconKind.Error);
                return;
            }
            StatusText.Text = "エクスポート完了: " + System.IO.Path.GetFileName(target);
            return;
        }

        // 全スライドを 960×540 のキャンバスに描いて 1 スライド 1 ページの PDF にする
        var pages = new List<Control>();
        foreach (var slide in _presentation.Slides)
        {
            // Each page is a fresh canvas that is never attached to a window, so Measure and
            // Arrange are called by hand to lay it out before rendering.
            var page = new Canvas { Width = 960, Height = 540, Background = ConvertBrush(slide.BackgroundColorHex, Brushes.White) };
            foreach (var shape in slide.Shapes) page.Children.Add(BuildReadOnlyShapeVisual(shape));
            page.Measure(new Size(960, 540));
            page.Arrange(new Rect(0, 0, 960, 540));
            pages.Add(page);
        }
        // The helper reports success as a bool, which only changes the status message.
        bool ok = Platform.MacPrintHelper.ExportVisualsToPdf(pages, target);
        StatusText.Text = ok ? "PDF書き出し完了: " + System.IO.Path.GetFileName(target) : "PDFの書き出しに失敗しました。";
    }

    // ── ヘルパー (Color変換) ──
    private static IBrush ConvertBrush(string hex, IBrush fallback)
    {
        // Blank or "Transparent" gives a transparent brush, not the fallback; the fallback is used
        // only when the text does not parse. A leading "#" is optional, so "#FF0000" and "FF0000"
        // both parse.
        if (string.IsNullOrWhiteSpace(hex) || hex.Equals("Transparent", StringComparison.OrdinalIgnoreCase)) return Brushes.Transparent;
        if (Color.TryParse("#" + hex.TrimStart('#'), out var c)) return new SolidColorBrush(c);
        return fallback;
    }

    /// <summary>[拡張機能ホストパネル操作]</summary>
    private void OnCloseAddinPane(object? sender, EventArgs e)
    {
        AddinHostPane.IsVisible = false;
    }

    private async void OnAddinManagerClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The manager gets two callbacks: one rebuilds the add-in ribbon buttons, the other
        // launches a chosen entry with no command.
        await AddinRibbonHelper.OpenManagerAsync(this, Core.Addins.OfficeHostKind.PowerPoint,
            RefreshAddinRibbon,
            entry => LaunchSlideAddinAsync(entry, null));
    }

    private void RefreshAddinRibbon()
    {
        // Each generated button launches its entry with the command it was built for.
        AddinRibbonHelper.PopulateButtons(AddinButtonsPanel,
            Core.Addins.OfficeHostKind.PowerPoint,
            (entry, cmd) => LaunchSlideAddinAsync(entry, cmd));
    }

    private async Task LaunchSlideAddinAsync(Core.Addins.OfficeAddinEntry entry, Core.Addins.OfficeAddinCommandModel? cmd)
    {
        // Web add-ins open in the side pane. Every other kind runs as a macro against this
        // presentation, and the workspace refreshes only if the helper reports a change.
        if (entry.Kind == Core.Addins.OfficeAddinKind.WebAddin)
        {
            AddinHostPane.IsVisible = true;
            await AddinHostPane.LoadAddinAsync(entry, cmd);
        }
        else
        {
            bool changed = await AddinRibbonHelper.TryRunVbaAddinAsync(
                this, entry,
                mods => DaldeTix.Core.VBA.VbaEditorService.ExecuteSlideMacro(mods, null, _presentation));
            if (changed)
            {
                _isModified = true;
                RefreshAll();
                NotifyStateChanged();
            }
        }
    }
}
