/*
 * Hosts a Word-to-WordPress copy pane: a bound provider supplies the document model and current
 * paragraph index, and the checkboxes and format combo become options that WordPressCopyService
 * uses to convert the document. Preview refreshes and copies both call the provider and rebuild
 * the options each time, so the output always follows the current UI state. Copies also place the
 * result on the clipboard and show a toast. Until BindDocumentProvider is called, refresh and copy
 * do nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DaldeTix.Core.Word;

namespace DaldeTix.UI.Controls;

/// <summary>
/// Word 用 WordPress クイックコピー・タスクペイン
/// </summary>
public partial class WordPressCopyPane : UserControl
{
    private Func<(WordDocumentModel Document, int CurrentParagraphIndex)>? _docProvider;
    public event EventHandler? CloseRequested;

    /// <summary>
    /// Stops RefreshPreview from running while InitializeComponent is still building the controls,
    /// since option-change handlers can fire during that time.
    /// </summary>
    private bool _isInitializing = true;

    public WordPressCopyPane()
    {
        InitializeComponent();
        _isInitializing = false;
    }

    /// <summary>
    /// アクティブな WordWorkspace から文書データをプルするデータ供給関数をバインドします。
    /// </summary>
    public void BindDocumentProvider(Func<(WordDocumentModel Document, int CurrentParagraphIndex)> provider)
    {
        _docProvider = provider;
        RefreshPreview();
    }

    /// <summary>
    /// リボンボタン等からプログラム的にコピーを実行する
    /// </summary>
    public void CopyQuick(bool entireDocument = true)
    {
        // A null index here still lets ExecuteCopy fall back to the provider's current paragraph,
        // and an unbound provider makes ExecuteCopy return early.
        var singleIdx = entireDocument ? null : _docProvider?.Invoke().CurrentParagraphIndex;
        ExecuteCopy(singleBlockIndex: singleIdx, entireDocument: entireDocument);
    }

    public void RefreshPreview()
    {
        // PreviewTextBox is checked too because option events can arrive before the XAML controls
        // exist.
        if (_isInitializing || _docProvider == null || PreviewTextBox == null) return;

        var (document, _) = _docProvider.Invoke();
        var options = BuildOptionsFromUi();
        var result = WordPressCopyService.ConvertDocument(document, options);

        PreviewTextBox.Text = result.DisplayContent;
        StatCharsText.Text = $"文字数: {result.CharCount}";
        StatBlocksText.Text = $"ブロック数: {result.BlockCount}";
    }

    private WordPressCopyOptions BuildOptionsFromUi()
    {
        var selectedItem = FormatCombo?.SelectedItem as ComboBoxItem;
        // With no selected item or no tag, the format falls back to "CleanHtml".
        var tagVal = selectedItem?.Tag?.ToString() ?? "CleanHtml";
        // The parse result is ignored, so a tag that does not parse leaves format at the enum's
        // default value.
        Enum.TryParse<WordPressOutputFormat>(tagVal, out var format);

        return new WordPressCopyOptions
        {
            ShiftHeadingsToH2 = ShiftHeadingsCheck?.IsChecked ?? false,
            RemoveEmptyBlocks = RemoveEmptyCheck?.IsChecked ?? false,
            KeepImages = KeepImagesCheck?.IsChecked ?? false,
            Format = format
        };
    }

    private void ExecuteCopy(int? singleBlockIndex, bool entireDocument)
    {
        if (_docProvider == null) return;

        var (document, currentIdx) = _docProvider.Invoke();
        var options = BuildOptionsFromUi();

        // entireDocument overrides any index, and null means convert everything. Otherwise an
        // explicit index wins over the provider's. For example, singleBlockIndex null and
        // currentIdx 3 converts block 3 only.
        int? targetIdx = entireDocument ? null : (singleBlockIndex ?? currentIdx);
        var result = WordPressCopyService.ConvertDocument(document, options, targetIdx);

        // Whitespace-only output leaves the clipboard, preview and counts untouched and shows only
        // the error toast.
        if (string.IsNullOrWhiteSpace(result.DisplayContent))
        {
            ShowToast("コピーできるテキストが見つかりません。", true);
            return;
        }

        // Windows クリップボードへの格納
        CopyResultToClipboard(result, options.Format);

        PreviewTextBox.Text = result.DisplayContent;
        StatCharsText.Text = $"文字数: {result.CharCount}";
        StatBlocksText.Text = $"ブロック数: {result.BlockCount}";

        ShowToast(entireDocument
            ? "文書全体を WordPress 用にコピーしました！"
            : "現在の段落を WordPress 用にコピーしました！");
    }

    private static void CopyResultToClipboard(WordPressCopyResult result, WordPressOutputFormat format)
    {
        var dataObject = new DataObject();

        // Plain Text（全形式に必須）
        dataObject.SetData(DataFormats.UnicodeText, result.PlainContent);

        // HTML is added only for CleanHtml with non-empty HTML. Every other format puts plain text
        // alone on the clipboard.
        if (format == WordPressOutputFormat.CleanHtml && !string.IsNullOrEmpty(result.HtmlContent))
        {
            // Windows Word 互換 CF_HTML
            var cfHtml = WordPressCopyService.BuildWindowsCfHtml(result.HtmlContent);
            dataObject.SetData(DataFormats.Html, cfHtml);
        }

        // Passing true keeps the data on the clipboard after the application exits.
        Clipboard.SetDataObject(dataObject, true);
    }

    /// <summary>
    /// The error style uses red tones and the success style uses green ones. This method only ever
    /// makes the banner visible.
    /// </summary>
    private void ShowToast(string message, bool isError = false)
    {
        ToastText.Text = message;
        ToastBanner.Background = isError
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 242, 242))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(236, 253, 245));
        ToastBanner.BorderBrush = isError
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(252, 165, 165))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(110, 231, 183));
        ToastText.Foreground = isError
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(153, 27, 27))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(6, 95, 70));
        ToastBanner.Visibility = Visibility.Visible;
    }

    // ═════════════════════════════════════════════════════════════════════════
    // UI Event Handlers
    // ═════════════════════════════════════════════════════════════════════════
    private void OnCopySelectionClick(object sender, RoutedEventArgs e) => ExecuteCopy(null, false);
    private void OnCopyAllClick(object sender, RoutedEventArgs e) => ExecuteCopy(null, true);
    private void OnRefreshPreviewClick(object sender, RoutedEventArgs e) => RefreshPreview();
    /// <summary>
    /// The two overloads let checkboxes, which raise routed events, and the combo, which raises
    /// selection changes, share one handler name.
    /// </summary>
    private void OnOptionChanged(object sender, RoutedEventArgs e) => RefreshPreview();
    private void OnOptionChanged(object sender, SelectionChangedEventArgs e) => RefreshPreview();
    private void OnCloseClick(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);
}
