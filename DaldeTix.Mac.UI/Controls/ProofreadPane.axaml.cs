/*
 * Runs proofreading over a document and shows the results as a side panel, reading the document
 * afresh through a provider callback on every run. RefreshAnalysis builds options from the
 * full-width checkbox and passes them to ProofreadingService.Analyze. It then fills the count and
 * statistics text, sets the bulk-fix button, and rebuilds one card per issue that passes the level
 * filter. Bulk and single fixes change the document through the service, raise DocumentMutated
 * only when something changed, then re-run the analysis. Nothing is shown until
 * BindDocumentProvider has been called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using DaldeTix.Core.Word;

namespace DaldeTix.Mac.UI.Controls;

/// <summary>
/// エディター右サイドバー「文章校正」パネル。
///
/// 機能:
/// - 文書全体を走査して誤字脱字候補を一覧表示
/// - 文字数・段落数・文体比率などの統計ダッシュボード
/// - ワンクリックで一括自動修正（自動修正可能な指摘のみ）
/// - レベル別フィルタ
/// - 各指摘の「移動」ボタンで、エディターの該当テキストへナビゲートする
///   （NavigateRequested イベント）
///
/// 検出ロジックは Core の ProofreadingService に委譲する。
/// </summary>
public partial class ProofreadPane : UserControl
{
    /// <summary>
    /// Null until BindDocumentProvider is called. It is invoked on every analysis and fix instead
    /// of caching a model, so each run sees whatever document the host returns at that moment.
    /// </summary>
    private Func<WordDocumentModel>? _docProvider;

    /// <summary>パネルを閉じる要求</summary>
    public event EventHandler? CloseRequested;

    /// <summary>修正が適用されてエディター本文が変わったことを通知（再描画依頼）</summary>
    public event EventHandler? DocumentMutated;

    /// <summary>結果リストから本文へナビゲートしたい時に発火。要素個別ではなく「段落index と検出開始位置」を渡す</summary>
    public event EventHandler<(int BlockIndex, int StartIndex)>? NavigateRequested;

    /// <summary>InitializeComponent 完了前の XAML イベント発火を抑止するフラグ</summary>
    private bool _isInitializing = true;

    public ProofreadPane()
    {
        InitializeComponent();
        // Cleared only after InitializeComponent returns, so XAML handlers such as OnFilterChanged
        // that fire while controls are being created reach RefreshAnalysis as a no-op.
        _isInitializing = false;
    }

    /// <summary>文書モデルを取得するコールバックを設定して一度チェックを実行する。</summary>
    public void BindDocumentProvider(Func<WordDocumentModel> provider)
    {
        _docProvider = provider;
        // Must come after the assignment, because RefreshAnalysis returns immediately while
        // _docProvider is null.
        RefreshAnalysis();
    }

    /// <summary>現在の文書から校正を再実行して UI を更新する。</summary>
    public void RefreshAnalysis()
    {
        // InitializeComponent 中は IssuesPanel がまだ null なので、過渡期は早期リターン
        if (_isInitializing || _docProvider == null || IssuesPanel == null)
        {
            // The panel keeps whatever it showed before; nothing is cleared here.
            return;
        }

        var doc = _docProvider();
        var opts = BuildOptions();
        var report = ProofreadingService.Analyze(doc, opts);

        ErrorCountText.Text = $"誤り {report.ErrorCount}";
        WarningCountText.Text = $"注意 {report.WarningCount}";
        SuggestCountText.Text = $"提案 {report.SuggestionCount}";

        // 統計
        MetricsLine1.Text = $"文字数: {report.NonSpaceChars} (空白込 {report.TotalChars})  |  段落: {report.ParagraphCount} / 文: {report.SentenceCount}";
        // The "0.0" format keeps one decimal, so a ReadMinutes of 2.46 shows as "約2.5分".
        MetricsLine2.Text = $"文体: {report.DominantStyleLabel}  |  読了目安: 約{report.ReadMinutes:0.0}分";

        // 一括修正ボタンの状態表示
        var fixableCount = report.Issues.Count(i => i.CanAutoFix);
        // Counted over the unfiltered report.Issues, so the button can show more fixable items
        // than the visible cards, for example when the filter hides suggestions.
        FixAllBtn.Content = $"一括自動修正 ({fixableCount}件)";
        FixAllBtn.IsEnabled = fixableCount > 0;

        // 一覧を再構築
        var filtered = FilterIssues(report.Issues);
        RebuildIssueCards(filtered);
    }

    /// <summary>自動修正可能なすべての候補を文書に反映する。</summary>
    public int ApplyAllAutoFixes()
    {
        if (_docProvider == null)
        {
            // Returns without refreshing, so the UI is left unchanged.
            return 0;
        }

        var doc = _docProvider();
        // Uses the same BuildOptions result as the analysis, so the full-width rule is passed as
        // disabled here too when the checkbox is not checked.
        var n = ProofreadingService.ApplyAllFixes(doc, BuildOptions());
        if (n > 0)
        {
            // Raised only when at least one fix was applied; the refresh below runs in either
            // case.
            DocumentMutated?.Invoke(this, EventArgs.Empty);
        }
        RefreshAnalysis();
        return n;
    }

    private ProofreadOptions BuildOptions()
    {
        var opts = new ProofreadOptions();
        // "!= true" treats unchecked, indeterminate and a not-yet-created checkbox all as off, so
        // the FullWidthAscii rule runs only when the box is explicitly checked.
        if (FullWidthCheck?.IsChecked != true)
        {
            opts.DisabledRules.Add(ProofreadRuleKind.FullWidthAscii);
        }
        return opts;
    }

    private List<ProofreadIssueModel> FilterIssues(List<ProofreadIssueModel> issues)
    {
        // Falls back to "All" when no item is selected, the item is not a ComboBoxItem, or its Tag
        // is null.
        var tag = (FilterCombo?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "All";
        // The result of TryParse is ignored; on failure kind is left at the enum's default value.
        Enum.TryParse(tag, out ProofreadFilterKind kind);
        // The two named kinds return new filtered lists; any other kind returns the caller's list
        // itself.
        return kind switch
        {
            ProofreadFilterKind.ErrorsAndWarnings => issues.Where(i => i.Severity != ProofreadSeverityKind.Suggestion).ToList(),
            ProofreadFilterKind.SuggestionsOnly => issues.Where(i => i.Severity == ProofreadSeverityKind.Suggestion).ToList(),
            _ => issues
        };
    }

    /// <summary>カード群を再描画する。0件のときは「指摘がありません」バナーを表示する。</summary>
    private void RebuildIssueCards(List<ProofreadIssueModel> items)
    {
        IssuesPanel.Children.Clear();

        // Checked after filtering, so when the filter hides every issue the banner appears even
        // though the report still holds hidden issues.
        if (items.Count == 0)
        {
            IssuesPanel.Children.Add(CreateEmptyBanner());
            return;
        }

        foreach (var issue in items)
        {
            IssuesPanel.Children.Add(CreateIssueCard(issue));
        }
    }

    private static Border CreateEmptyBanner()
    {
        return new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(236, 253, 245)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(110, 231, 183)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14),
            Child = new TextBlock
            {
                Text = "指摘事項はありません！\nとても読みやすく整った文章です。",
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(6, 95, 70)),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = Avalonia.Media.TextAlignment.Center
            }
        };
    }

    /// <summary>指摘1件あたりのカード Border を生成する。</summary>
    private Border CreateIssueCard(ProofreadIssueModel issue)
    {
        // ─ レベルごとに色を切替 ─
        var (badgeBg, badgeFg, badgeText) = issue.Severity switch
        {
            ProofreadSeverityKind.Error => (Color.FromRgb(254, 226, 226), Color.FromRgb(185, 28, 28), "誤り"),
            ProofreadSeverityKind.Warning => (Color.FromRgb(254, 243, 199), Color.FromRgb(180, 83, 9), "注意"),
            _ => (Color.FromRgb(219, 234, 254), Color.FromRgb(29, 78, 216), "提案")
        };

        var content = new StackPanel();

        // ヘッダー行（バッジ + カテゴリ + 段落番号）
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 5), LastChildFill = true };

        var badge = new Border
        {
            Background = new SolidColorBrush(badgeBg),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2),
            Margin = new Thickness(0, 0, 6, 0),
            Child = new TextBlock
            {
                Text = badgeText,
                FontSize = 10.5,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(badgeFg)
            }
        };
        // The badge docks left and the paragraph number docks right. The category text is added
        // last with no dock, so LastChildFill gives it the space in between; adding it earlier
        // would change the layout.
        DockPanel.SetDock(badge, Dock.Left);
        header.Children.Add(badge);

        var paraInfo = new TextBlock
        {
            Text = $"段落 {issue.ParagraphNumber}",
            FontSize = 10.5,
            Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(paraInfo, Dock.Right);
        header.Children.Add(paraInfo);

        header.Children.Add(new TextBlock
        {
            Text = issue.CategoryLabel,
            FontSize = 11.5,
            FontWeight = FontWeight.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
            VerticalAlignment = VerticalAlignment.Center
        });

        content.Children.Add(header);

        // 修正候補テキスト
        var suggestionLine = issue.CanAutoFix
            ? $"「{issue.MatchedText}」 → 「{issue.SuggestedText}」"
            : issue.ContextSnippet;
        // Fixable issues show "matched → suggested"; other issues show their context snippet
        // instead.
        content.Children.Add(new TextBlock
        {
            Text = suggestionLine,
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 3)
        });

        // 説明
        content.Children.Add(new TextBlock
        {
            Text = issue.Message,
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        });

        // ボタン行（移動 + 修正）
        var actionPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

        var navBtn = new Button
        {
            Content = "移動",
            Padding = new Thickness(9, 4),
            FontSize = 11,
            Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
            Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
            BorderThickness = new Thickness(1),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
        };
        // The lambda captures this card's issue, so the block index and start position come from
        // the analysis that built the card. Every fix rebuilds the cards, which keeps these
        // positions in step with the document.
        navBtn.Click += (_, _) => NavigateRequested?.Invoke(this, (issue.BlockIndex, issue.StartIndex));
        actionPanel.Children.Add(navBtn);

        // Only auto-fixable issues get a 修正 button; the others can only be navigated to.
        if (issue.CanAutoFix)
        {
            var fixBtn = new Button
            {
                Content = "修正",
                Padding = new Thickness(11, 4),
                Margin = new Thickness(6, 0, 0, 0),
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Background = new SolidColorBrush(Color.FromRgb(24, 90, 189)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
            };
            fixBtn.Click += (_, _) => ApplySingleIssue(issue);
            actionPanel.Children.Add(fixBtn);
        }

        content.Children.Add(actionPanel);

        return new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 8),
            Child = content
        };
    }

    /// <summary>指摘1件のみを適用して UI を再構築する。</summary>
    private void ApplySingleIssue(ProofreadIssueModel issue)
    {
        if (_docProvider == null) return;
        var doc = _docProvider();
        // ApplyFix reports whether the document changed. DocumentMutated follows only a true
        // result, while the refresh always rebuilds the list and drops this card's stale issue.
        if (ProofreadingService.ApplyFix(doc, issue))
        {
            DocumentMutated?.Invoke(this, EventArgs.Empty);
        }
        RefreshAnalysis();
    }

    // ───────── イベントハンドラ（XAML からバインド） ─────────

    private void OnRefreshClick(object? sender, RoutedEventArgs e) => RefreshAnalysis();
    /// <summary>
    /// The fixed count returned by ApplyAllAutoFixes is discarded here.
    /// </summary>
    private void OnFixAllClick(object? sender, RoutedEventArgs e) => ApplyAllAutoFixes();

    /// <summary>
    /// Filter and option changes re-run the whole analysis instead of refiltering a cached report,
    /// because no report is kept between runs.
    /// </summary>
    private void OnFilterChanged(object? sender, SelectionChangedEventArgs e) => RefreshAnalysis();
    private void OnOptionChanged(object? sender, RoutedEventArgs e) => RefreshAnalysis();

    /// <summary>
    /// Only raises the event; hiding or removing the pane is left to the subscriber.
    /// </summary>
    private void OnCloseClick(object? sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);
}
