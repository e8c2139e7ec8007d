/*
 * Converts a Word document model into WordPress-ready content, shows a preview with character and
 * block counts, and copies the result to the clipboard. The host first registers a delegate with
 * BindDocumentProvider; until then, preview and copy do nothing. Each refresh or copy calls that
 * delegate for the current document and selected block index. It then builds options from the
 * checkboxes and format combo and passes both to WordPressCopyService.ConvertDocument. Copying
 * writes HTML plus plain text, or plain text alone, and reports the outcome in a toast banner.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using DaldeTix.Core.Word;
using DaldeTix.Mac.UI.Platform;

namespace DaldeTix.Mac.UI.Controls;

/// <summary>
/// Word文書の内容をWordPressブロックエディタ(Gutenberg)用に
/// HTML/Markdown/プレーンテキストへ変換し、クリーンHTMLとして
/// クリップボードへコピーする右側パネル UserControl。
/// </summary>
public partial class WordPressCopyPane : UserControl
{
    private Func<(WordDocumentModel Document, int SelectedBlockIndex)>? _docProvider;
    /// <summary>
    /// Stays true while InitializeComponent runs, so check and selection events raised during XAML
    /// loading do not trigger RefreshPreview before the pane is ready.
    /// </summary>
    private bool _isInitializing = true;

    public event EventHandler? CloseRequested;

    public WordPressCopyPane()
    {
        InitializeComponent();
        _isInitializing = false;
    }

    /// <summary>
    /// 文書モデルを提供するデリゲートを登録し、プレビューを初期更新する。
    /// </summary>
    public void BindDocumentProvider(Func<(WordDocumentModel Document, int SelectedBlockIndex)> provider)
    {
        _docProvider = provider;
        RefreshPreview();
    }

    /// <summary>
    /// 外部からのクイックコピー実行。
    /// </summary>
    public Task CopyQuickAsync(bool entireDocument = true)
        => ExecuteCopyAsync(entireDocument ? null : _docProvider?.Invoke().SelectedBlockIndex, entireDocument);

    public void RefreshPreview()
    {
        // Each check guards a case where a refresh would otherwise throw: a change event raised
        // during construction, no registered provider yet, or controls that have not been created.
        if (_isInitializing || _docProvider == null || PreviewTextBox == null) return;

        var (doc, selectedIndex) = _docProvider();
        var options = BuildOptionsFromUi();
        // A null target asks the service to convert the whole document, so the preview always
        // shows the full output whatever block is selected.
        var result = WordPressCopyService.ConvertDocument(doc, options, null);

        PreviewTextBox.Text = result.DisplayContent;
        StatCharsText.Text = $"文字数: {result.CharCount}";
        StatBlocksText.Text = $"ブロック数: {result.BlockCount}";
    }

    private WordPressCopyOptions BuildOptionsFromUi()
    {
        // 出力フォーマットはTagから取得
        var tagStr = (FormatCombo?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "CleanHtml";
        // The parse result is ignored, so a tag that does not match an enum name leaves outFormat
        // at the enum's default value.
        Enum.TryParse(tagStr, out WordPressOutputFormat outFormat);

        return new WordPressCopyOptions
        {
            ShiftHeadingsToH2 = ShiftHeadingsCheck?.IsChecked ?? false,
            RemoveEmptyBlocks  = RemoveEmptyCheck?.IsChecked ?? false,
            KeepImages         = KeepImagesCheck?.IsChecked ?? false,
            Format             = outFormat
        };
    }

    private async Task ExecuteCopyAsync(int? singleBlockIndex, bool entireDocument)
    {
        if (_docProvider == null) return;

        var (doc, selectedIndex) = _docProvider();
        var options = BuildOptionsFromUi();
        // For a selection copy from the button, the arguments are (null, false). If the provider
        // reports selected index 3, the target becomes 3 and only that block is converted.
        int? target = entireDocument ? null : singleBlockIndex ?? selectedIndex;

        var result = WordPressCopyService.ConvertDocument(doc, options, target);

        // Whitespace-only output counts as nothing to copy, so the clipboard is left untouched.
        if (string.IsNullOrWhiteSpace(result.DisplayContent))
        {
            ShowToast("コピーできるテキストが見つかりません。", isError: true);
            return;
        }

        // HTML形式ならHTML+Plainを同時コピー、それ以外はPlainTextのみ
        if (options.Format == WordPressOutputFormat.CleanHtml && !string.IsNullOrEmpty(result.HtmlContent))
            await MacClipboardHelper.SetHtmlAndPlainAsync(this, result.HtmlContent, result.PlainContent);
        else
            await MacClipboardHelper.SetPlainTextAsync(this, result.DisplayContent);

        // After a single-block copy, the preview shows only the copied block until the next
        // refresh.
        PreviewTextBox.Text = result.DisplayContent;
        StatCharsText.Text = $"文字数: {result.CharCount}";
        StatBlocksText.Text = $"ブロック数: {result.BlockCount}";
        ShowToast(entireDocument ? "文書全体を WordPress 用にコピーしました！" : "現在の段落を WordPress 用にコピーしました！");
    }

    private void ShowToast(string message, bool isError = false)
    {
        ToastText.Text = message;
        // The background, border and text colours all switch together between an error palette and
        // a success palette.
        ToastBanner.Background = isError ? new SolidColorBrush(Color.FromRgb(254, 242, 242)) : new SolidColorBrush(Color.FromRgb(236, 253, 245));
        ToastBanner.BorderBrush = isError ? new SolidColorBrush(Color.FromRgb(252, 165, 165)) : new SolidColorBrush(Color.FromRgb(110, 231, 183));
        ToastText.Foreground  = isError ? new SolidColorBrush(Color.FromRgb(153, 27, 27)) : new SolidColorBrush(Color.FromRgb(6, 95, 70));

        ToastBanner.IsVisible = true;
    }

    // ---- UI event handlers ---------------------------------------------

    private async void OnCopySelectionClick(object? sender, RoutedEventArgs e) => await ExecuteCopyAsync(null, false);
    /// <summary>
    /// Copies the whole document, ignoring the current selection.
    /// </summary>
    private async void OnCopyAllClick(object? sender, RoutedEventArgs e) => await ExecuteCopyAsync(null, true);
    private void OnRefreshPreviewClick(object? sender, RoutedEventArgs e) => RefreshPreview();

    /// <summary>
    /// Any checkbox change rebuilds the options and re-renders the preview straight away.
    /// </summary>
    private void OnCheckChanged(object? sender, RoutedEventArgs e) => RefreshPreview();
    private void OnOptionChanged(object? sender, SelectionChangedEventArgs e) => RefreshPreview();

    /// <summary>
    /// Only raises the event; the host decides how to hide or remove the pane.
    /// </summary>
    private void OnCloseClick(object? sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);
}
