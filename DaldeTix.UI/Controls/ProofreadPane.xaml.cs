/*
 * Hosts a proofreading side pane that runs ProofreadingService over the document returned by a
 * caller-supplied delegate. It shows the counts and metrics, then builds one card per issue in
 * code. BindDocumentProvider must be called before anything happens, because every path checks the
 * delegate and returns early while it is unset. The refresh button, the filter combo, the option
 * checkbox, the fix-all button and the per-card fix buttons all end in RefreshAnalysis, which
 * re-analyzes the document and rebuilds every card from scratch. When an edit actually changes
 * text, DocumentMutated is raised before that refresh.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DaldeTix.Core.Word;

namespace DaldeTix.UI.Controls
{
    /// <summary>
    /// 校正（校閲支援）ペイン。
    /// 統計（文字数・段落数・誤り件数・文体判定・読了目安）と、指摘事項一覧
    /// （該当箇所と修正案）、指摘単位の自動修正と一括修正を提供する。
    /// </summary>
    public partial class ProofreadPane : UserControl
    {
        /// <summary>
        /// Called afresh on each analysis or fix, so the pane always works on whatever model the
        /// host returns at that moment and keeps no copy of its own.
        /// </summary>
        private System.Func<WordDocumentModel>? _docProvider;
        /// <summary>
        /// Handlers wired in XAML can run while InitializeComponent is still creating the controls,
        /// so RefreshAnalysis checks this flag and does nothing until the constructor clears it.
        /// </summary>
        private bool _isInitializing = true; // コントロール初期化中のイベント抑制フラグ

        /// <summary>「✕」ボタン押下時の通知。</summary>
        public event System.EventHandler? CloseRequested;

        /// <summary>一括修正などで文書本文を書き換えたときの通知（再描画トリガ）。</summary>
        public event System.EventHandler? DocumentMutated;

        /// <summary>指摘箇所の「移動」が押されたときの通知（段落index, 文字位置）。</summary>
        public event System.EventHandler<(int blockIndex, int charIndex)>? NavigateRequested;

        public ProofreadPane()
        {
            InitializeComponent();
            _isInitializing = false;
        }

        /// <summary>解析対象文書モデルを供給するデリゲートを設定し、初回解析を行う。</summary>
        public void BindDocumentProvider(System.Func<WordDocumentModel> provider)
        {
            // Binding triggers an analysis immediately, so the pane fills as soon as a document is
            // attached.
            _docProvider = provider;
            RefreshAnalysis();
        }

        /// <summary>文書モデルを再解析し、統計と指摘事項一覧を画面に反映する。</summary>
        public void RefreshAnalysis()
        {
            // 初期化中や文書未設定のときはガード句で先に弾く。
            if (_isInitializing || _docProvider == null || IssuesPanel == null)
            {
                return;
            }
            // Each call builds a new report, and the whole display is replaced from it; no issue
            // list is kept between refreshes.
            var doc = _docProvider();
            var options = BuildOptions();
            var report = ProofreadingService.Analyze(doc, options);

            ErrorCountText.Text   = $"誤り {report.ErrorCount}";
            WarningCountText.Text = $"注意 {report.WarningCount}";
            SuggestCountText.Text = $"提案 {report.SuggestionCount}";
            MetricsLine1.Text = $"文字数: {report.NonSpaceChars} (空白込 {report.TotalChars})  |  段落: {report.ParagraphCount} / 文: {report.SentenceCount}";
            MetricsLine2.Text = $"文体: {report.DominantStyleLabel}  |  読了目安: 約{report.ReadMinutes:0.0}分";

            // The fix-all count comes from the unfiltered report, so it includes auto-fixable
            // issues that the current filter hides from view.
            int fixable = report.Issues.Count(i => i.CanAutoFix);
            FixAllBtn.Content = $"一括自動修正 ({fixable}件)";
            FixAllBtn.IsEnabled = fixable > 0;

            // A filter that removes every issue also leads to the success banner, because
            // RebuildIssueCards only looks at the filtered count.
            RebuildIssueCards(FilterIssues(report.Issues));
        }

        /// <summary>現在の指摘事項をすべて自動修正し、結果を反映する。</summary>
        public int ApplyAllAutoFixes()
        {
            if (_docProvider == null)
            {
                return 0;
            }
            var doc = _docProvider();
            // Runs with the same options that RefreshAnalysis uses, so a disabled rule is neither
            // shown nor fixed.
            int applied = ProofreadingService.ApplyAllFixes(doc, BuildOptions());
            if (applied > 0)
            {
                // Raised only when at least one fix changed the text; the refresh below runs in
                // either case so the counts stay current.
                DocumentMutated?.Invoke(this, System.EventArgs.Empty);
            }
            RefreshAnalysis();
            return applied;
        }

        // ------- 解析オプション・フィルタ -------

        private ProofreadOptions BuildOptions()
        {
            var opt = new ProofreadOptions();
            // The check is for exactly true, so an unchecked box, an indeterminate state or a
            // control that does not exist yet all disable the full-width rule.
            if (FullWidthCheck?.IsChecked != true)
            {
                opt.DisabledRules.Add(ProofreadRuleKind.FullWidthContinuous);
            }
            return opt;
        }

        /// <summary>
        /// Returns the same list instance, not a copy, when the filter is not Error or Suggestion.
        /// </summary>
        private List<ProofreadIssueModel> FilterIssues(List<ProofreadIssueModel> issues)
        {
            // Tag の文字列値（"All"/"Error"/"Suggestion"）を enum に変換して判定する。
            string tag = (FilterCombo?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "All";
            ProofreadFilterKind filter;
            // If the tag fails to parse, filter keeps the enum's zero value and the switch handles
            // it like any other value.
            System.Enum.TryParse(tag, out filter);
            // The Error filter keeps every issue that is not a Suggestion, so warnings appear
            // under it too.
            return filter switch
            {
                ProofreadFilterKind.Error => issues.Where(i => i.Severity != ProofreadSeverityKind.Suggestion).ToList(),
                ProofreadFilterKind.Suggestion => issues.Where(i => i.Severity == ProofreadSeverityKind.Suggestion).ToList(),
                _ => issues,
            };
        }

        // ------- 指摘カードの再構築 -------

        private void RebuildIssueCards(List<ProofreadIssueModel> items)
        {
            // Old cards are thrown away on each rebuild, together with their click handlers and
            // the issue objects those handlers captured.
            IssuesPanel.Children.Clear();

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

        /// <summary>指摘なし時の成功バナー。</summary>
        private static Border CreateEmptyBanner()
        {
            return new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xEC, 0xFD, 0xF5)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x6E, 0xE7, 0xB7)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14),
                Child = new TextBlock
                {
                    Text = "指摘事項はありません！\nとても読みやすく整った文章です。",
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x06, 0x5F, 0x46)),
                    TextWrapping = TextWrapping.Wrap,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                },
            };
        }

        /// <summary>指摘1件分のカード（UIカード）を構築する。</summary>
        private Border CreateIssueCard(ProofreadIssueModel issue)
        {
            // The default branch colors and labels any severity other than Error or Warning as a
            // suggestion.
            Color bg, fg;
            string badge;
            switch (issue.Severity)
            {
                case ProofreadSeverityKind.Error:
                    bg = Color.FromRgb(0xFE, 0xE2, 0xE2); fg = Color.FromRgb(0xB9, 0x1C, 0x1C); badge = "誤り"; break;
                case ProofreadSeverityKind.Warning:
                    bg = Color.FromRgb(0xFE, 0xF3, 0xC7); fg = Color.FromRgb(0xB4, 0x53, 0x09); badge = "注意"; break;
                default:
                    bg = Color.FromRgb(0xDB, 0xEA, 0xFE); fg = Color.FromRgb(0x1D, 0x4E, 0xD8); badge = "提案"; break;
            }

            var stack = new StackPanel();

            // 上段: バッジ ＋ 段落番号 ＋ カテゴリ
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };
            var badgeChip = new Border
            {
                Background = new SolidColorBrush(bg),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(0, 0, 6, 0),
                Child = new TextBlock
                {
                    Text = badge,
                    FontSize = 10.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(fg),
                },
            };
            DockPanel.SetDock(badgeChip, Dock.Left);
            header.Children.Add(badgeChip);

            var paraLabel = new TextBlock
            {
                Text = $"段落 {issue.ParagraphNumber}",
                FontSize = 10.5,
                Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B)),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The right-docked label must be added before the category text, because DockPanel
            // lets the last child fill the remaining width; adding the category earlier would take
            // that space.
            DockPanel.SetDock(paraLabel, Dock.Right);
            header.Children.Add(paraLabel);

            header.Children.Add(new TextBlock
            {
                Text = issue.CategoryLabel,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x1E, 0x29, 0x3B)),
                VerticalAlignment = VerticalAlignment.Center,
            });

            stack.Children.Add(header);

            // 該当箇所スニペット（修正があれば「旧 → 新」の形式で提案も表示）
            string snippetText = issue.CanAutoFix
                ? $"「{issue.MatchedText}」 → 「{issue.SuggestedText}」"
                : issue.ContextSnippet;
            stack.Children.Add(new TextBlock
            {
                Text = snippetText,
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 3),
            });

            stack.Children.Add(new TextBlock
            {
                Text = issue.Message,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8),
            });

            // アクション: 移動 ＋ 修正
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            actions.HorizontalAlignment = HorizontalAlignment.Right;

            var gotoBtn = new Button
            {
                Content = "移動",
                Padding = new Thickness(9, 4, 9, 4),
                FontSize = 11,
                Background = new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9)),
                Foreground = new SolidColorBrush(Color.FromRgb(0x33, 0x41, 0x55)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
            };
            // The lambda captures this card's issue, so the event reports that issue's block index
            // and start offset even after other cards are rebuilt.
            gotoBtn.Click += (_, _) => NavigateRequested?.Invoke(this, (issue.BlockIndex, issue.StartIndex));
            actions.Children.Add(gotoBtn);

            // Only issues the service marks as auto-fixable get a fix button; the others can only
            // be navigated to.
            if (issue.CanAutoFix)
            {
                var fixBtn = new Button
                {
                    Content = "修正",
                    Padding = new Thickness(11, 4, 11, 4),
                    Margin = new Thickness(6, 0, 0, 0),
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Background = new SolidColorBrush(Color.FromRgb(0x18, 0x5A, 0xBD)),
                    Foreground = Brushes.White,
                    BorderThickness = new Thickness(0),
                    Cursor = Cursors.Hand,
                };
                // The captured issue comes from the report that built this card, which is valid
                // because every successful or failed fix is followed by a full rebuild of the
                // cards.
                fixBtn.Click += (_, _) => ApplySingleIssue(issue);
                actions.Children.Add(fixBtn);
            }
            stack.Children.Add(actions);

            return new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 8),
                Child = stack,
            };
        }

        /// <summary>
        /// Applies one captured issue to the current document model, then re-analyzes so the
        /// remaining cards reflect any shifted positions.
        /// </summary>
        private void ApplySingleIssue(ProofreadIssueModel issue)
        {
            if (_docProvider == null)
            {
                return;
            }
            var doc = _docProvider();
            // DocumentMutated is raised only when ApplyFix reports a change, but the refresh below
            // still runs so a card whose fix did nothing is recomputed.
            if (ProofreadingService.ApplyFix(doc, issue))
            {
                DocumentMutated?.Invoke(this, System.EventArgs.Empty);
            }
            RefreshAnalysis();
        }

        // ------- ヘッダ操作・コントロールイベント -------

        private void OnRefreshClick(object sender, RoutedEventArgs e) => RefreshAnalysis();
        /// <summary>
        /// The applied count returned here is discarded; the refresh inside ApplyAllAutoFixes
        /// already updates the counts and cards.
        /// </summary>
        private void OnFixAllClick(object sender, RoutedEventArgs e) => ApplyAllAutoFixes();
        /// <summary>
        /// Filter changes go through a full re-analysis rather than re-filtering a stored list,
        /// since no list is kept.
        /// </summary>
        private void OnFilterChanged(object sender, SelectionChangedEventArgs e) => RefreshAnalysis();
        private void OnOptionChanged(object sender, RoutedEventArgs e) => RefreshAnalysis();
        /// <summary>
        /// The pane only raises the request; closing or hiding it is left to whoever handles the
        /// event.
        /// </summary>
        private void OnCloseClick(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, System.EventArgs.Empty);
    }
}
