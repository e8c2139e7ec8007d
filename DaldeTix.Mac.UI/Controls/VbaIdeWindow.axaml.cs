/*
 * A macro editor window that works on a caller-supplied list of VBA modules, shows one module's
 * code at a time, and runs code against whichever workbook, Word document or presentation model it
 * was given. Selecting a module copies its code into the editor. User edits are written back into
 * that module, clear the hosts' stored raw VBA project bytes, notify the caller, and rebuild the
 * line numbers and procedure list. Running a macro and evaluating in the immediate pane both go
 * through BuildRuntime, which routes Debug.Print, MsgBox and InputBox to this window's output box
 * and dialogs. Any code that sets the editor text itself must set _suppressCodeChange around the
 * assignment, or the change is handled as a user edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using DaldeTix.Core.VBA;

namespace DaldeTix.Mac.UI.Controls;

public partial class VbaIdeWindow : Window
{
    /// <summary>
    /// This holds the caller's list reference rather than a copy. Adding, deleting, importing and
    /// editing here change the caller's list directly.
    /// </summary>
    private readonly List<VbaModuleModel> _modules;
    private readonly Core.Excel.SpreadsheetWorkbookModel? _workbook;
    private readonly Core.Word.WordDocumentModel? _wordDoc;
    private readonly Core.PowerPoint.PresentationModel? _presentation;
    private readonly Action? _onExecutedOrChanged;
    /// <summary>
    /// Set only while code assigns CodeTextBox.Text, so OnCodeChanged skips the change events that
    /// assignment raises.
    /// </summary>
    private bool _suppressCodeChange;

    public VbaIdeWindow() : this(new List<VbaModuleModel>()) { }

    public VbaIdeWindow(List<VbaModuleModel> modules, Core.Excel.SpreadsheetWorkbookModel? workbook = null, Core.Word.WordDocumentModel? wordDoc = null, Core.PowerPoint.PresentationModel? presentation = null, Action? onExecutedOrChanged = null)
    {
        InitializeComponent();
        Platform.MacDialogHelper.FitToWorkArea(this, 920, 580);
        _modules = modules;
        _workbook = workbook;
        _wordDoc = wordDoc; _presentation = presentation;
        _onExecutedOrChanged = onExecutedOrChanged;
        // An empty list is seeded with one sample module so the list box always has an item. The
        // delete handler refuses to remove the last module, so the list never becomes empty again.
        if (_modules.Count == 0)
            _modules.Add(new VbaModuleModel { Name = "Module1", Code = GetDefaultSampleForHost() });
        RefreshModuleList(0);
    }


    private string GetDefaultSampleForHost()
    {
        // The host is chosen in a fixed order: Word first, then presentation, then the general
        // sample. A window given several host models gets the Word sample.
        if (_wordDoc != null) return "Sub WordSample()\n    ActiveDocument.Paragraphs.Add \"VBAマクロから追加された段落です！\"\n    Debug.Print \"Word Macro OK\"\nEnd Sub\n";
        if (_presentation != null) return "Sub SlideSample()\n    Slides.Add\n    Debug.Print \"Slides=\" & Slides.Count\nEnd Sub\n";
        return VbaEditorService.GetSampleMacro();
    }



    private void RefreshModuleList(int selectIndex)
    {
        // The same list instance is mutated in place, so ItemsSource is cleared before it is set
        // again to make the list box re-read its items.
        ModuleListBox.ItemsSource = null;
        ModuleListBox.ItemsSource = _modules;
        if (_modules.Count > 0)
            ModuleListBox.SelectedIndex = Math.Clamp(selectIndex, 0, _modules.Count - 1);
        RefreshSubList();
    }

    private void OnModuleSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (ModuleListBox.SelectedItem is not VbaModuleModel mod) return;
        _suppressCodeChange = true;
        CodeTextBox.Text = mod.Code;
        _suppressCodeChange = false;
        UpdateLineNumbers();
        RefreshSubList();
    }

    private void OnCodeChanged(object? sender, TextChangedEventArgs e)
    {
        if (_suppressCodeChange) return;
        if (ModuleListBox.SelectedItem is not VbaModuleModel mod) return;
        if (mod.Code == (CodeTextBox.Text ?? string.Empty)) return; // Avalonia は TextChanged を後から通知する: 変化のない通知は無視
        mod.Code = CodeTextBox.Text ?? string.Empty;
        // Every edit to the code drops the raw project bytes on each non-null host. Add, delete,
        // import and sample insert do the same, while run and export leave the bytes alone.
        ClearRawVbaBytes();
        _onExecutedOrChanged?.Invoke();
        UpdateLineNumbers();
        RefreshSubList();
    }

    private void ClearRawVbaBytes()
    {
        if (_workbook != null) _workbook.RawVbaProjectBytes = null;
        if (_wordDoc != null) _wordDoc.RawVbaProjectBytes = null;
        if (_presentation != null) _presentation.RawVbaProjectBytes = null;
    }


    private void UpdateLineNumbers()
    {
        var text = CodeTextBox.Text ?? string.Empty;
        // Splitting on '\n' counts a trailing newline as an extra line. For example, "Sub A()\nEnd
        // Sub\n" splits into 3 parts and shows the numbers 1 to 3.
        var count = Math.Max(1, text.Split('\n').Length);
        var sb = new System.Text.StringBuilder();
        for (var i = 1; i <= count; i++) sb.AppendLine(i.ToString());
        LineNumbersText.Text = sb.ToString();
    }

    private void RefreshSubList()
    {
        // The current selection is remembered by name so it survives the rebuild. Procedure names
        // from all modules are merged, with case-insensitive duplicates collapsed. If the old name
        // is gone, the first procedure is selected.
        var prev = SubCombo.SelectedItem?.ToString() ?? string.Empty;
        var names = VbaEditorService.GetAllProcedures(_modules)
            .Select(p => p.SubName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        SubCombo.ItemsSource = names;
        if (names.Count > 0)
        {
            var idx = names.FindIndex(n => n.Equals(prev, StringComparison.OrdinalIgnoreCase));
            SubCombo.SelectedIndex = idx >= 0 ? idx : 0;
        }
    }

    private void OnCodeKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.F5)
        {
            // Marking the key handled stops the text box from processing F5 any further.
            e.Handled = true;
            RunSelectedMacro();
        }
    }

    private void OnRunClick(object? sender, RoutedEventArgs e)
    {
        RunSelectedMacro();
    }

    private async void RunSelectedMacro()
    {
        // This is null when the procedure list is empty, and null is passed straight to
        // ExecuteModules.
        var proc = SubCombo.SelectedItem?.ToString();
        try
        {
            var runtime = BuildRuntime();
            VbaEditorService.ExecuteModules(_modules, proc, runtime);
            // The caller is notified only after a successful run. Any exception from building the
            // runtime or executing goes to the catch block, which shows an error dialog and writes
            // the message to the debug output.
            _onExecutedOrChanged?.Invoke();
            AppendDebug("[完了] プロシージャ '" + (proc ?? "(先頭Sub)") + "' を実行しました。");
        }
        catch (Exception ex)
        {
            await Platform.MacDialogHelper.ShowMessageAsync(this, "VBA エラー", "VBA実行エラー:\n" + ex.Message, Platform.DialogButtonsKind.Ok, Platform.DialogIconKind.Error);
            AppendDebug("[エラー] " + ex.Message);
        }
    }

    private VbaRuntime BuildRuntime()
    {
        return new VbaRuntime
        {
            Workbook = _workbook,
            WordDocument = _wordDoc,
            Presentation = _presentation,
            OnDebugPrint = s =>
            {
                AppendDebug(s);
            },
            OnMsgBox = (msg, title) =>
            {
                // The dialog is posted to the UI thread and "1" is returned at once. The macro
                // therefore continues without waiting for the user to close the message box.
                Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
                {
                    await Platform.MacDialogHelper.ShowMessageAsync(this, string.IsNullOrEmpty(title) ? "JalraTia VBA" : title, msg, Platform.DialogButtonsKind.Ok, Platform.DialogIconKind.Info);
                });
                return "1";
            },
            OnInputBox = msg =>
            {
                // マクロは UI スレッドで同期実行中なので、入力が済むまで入れ子のディスパッチャーフレームを回す
                var prompt = Platform.MacDialogHelper.ShowPromptAsync(this, "InputBox", msg, string.Empty);
                var frame = new Avalonia.Threading.DispatcherFrame();
                // The frame ends when the prompt task finishes, whether it succeeds or fails. By
                // the time GetResult runs, the task is complete, and a null answer becomes an
                // empty string.
                prompt.ContinueWith(_ => frame.Continue = false);
                Avalonia.Threading.Dispatcher.UIThread.PushFrame(frame);
                return prompt.GetAwaiter().GetResult() ?? string.Empty;
            }
        };
    }

    private void AppendDebug(string text)
    {
        DebugOutputBox.Text = (DebugOutputBox.Text ?? string.Empty) + text + Environment.NewLine;
        // Moving the caret to the end keeps the newest output visible.
        DebugOutputBox.CaretIndex = DebugOutputBox.Text.Length;
    }

    private void OnAddModuleClick(object? sender, RoutedEventArgs e)
    {
        int n = _modules.Count + 1;
        // Candidate numbering starts at Count+1 and increases until the number clashes with
        // neither a module name nor a Module{n}_Macro procedure. For example, with modules Module1
        // and Module3, n starts at 3, which is taken, so the new module is Module4.
        while (_modules.Any(m => string.Equals(m.Name, $"Module{n}", StringComparison.OrdinalIgnoreCase))
               || VbaEditorService.GetAllProcedures(_modules).Any(p => string.Equals(p.SubName, $"Module{n}_Macro", StringComparison.OrdinalIgnoreCase)))
        {
            n++;
        }
        var name = $"Module{n}";
        _modules.Add(new VbaModuleModel { Name = name, Code = "Sub " + name + "_Macro()\n    \nEnd Sub\n" });
        ClearRawVbaBytes();
        RefreshModuleList(_modules.Count - 1);
    }

    private void OnDeleteModuleClick(object? sender, RoutedEventArgs e)
    {
        // Nothing is deleted when only one module remains or when no module is selected. After a
        // delete, the first module is selected.
        if (_modules.Count <= 1 || ModuleListBox.SelectedIndex < 0) return;
        _modules.RemoveAt(ModuleListBox.SelectedIndex);
        ClearRawVbaBytes();
        RefreshModuleList(0);
    }

    private void OnInsertSampleClick(object? sender, RoutedEventArgs e)
    {
        if (ModuleListBox.SelectedItem is not VbaModuleModel mod) return;
        mod.Code = GetDefaultSampleForHost();
        _suppressCodeChange = true;
        CodeTextBox.Text = mod.Code;
        _suppressCodeChange = false;
        ClearRawVbaBytes();
        UpdateLineNumbers();
        RefreshSubList();
    }

    private async void OnImportModuleClick(object? sender, RoutedEventArgs e)
    {
        var paths = await Platform.MacDialogHelper.OpenFilesAsync(this, "VBA モジュール読込", false, ("VBA ファイル", new[] { "bas", "json", "txt" }));
        // A cancelled dialog returns no paths. When paths are returned, only the first is used.
        if (paths.Count == 0) return;
        try
        {
            var file = VbaEditorService.LoadMacroFromFile(paths[0]);
            _modules.Add(new VbaModuleModel { Name = file.Name, Code = file.Code });
        }
        catch (Exception ex)
        {
            await Platform.MacDialogHelper.ShowMessageAsync(this, "VBA エラー", "VBA モジュール読込エラー:\n" + ex.Message, Platform.DialogButtonsKind.Ok, Platform.DialogIconKind.Error);
            // A failed load returns before the raw bytes are cleared and before the list is
            // refreshed, so no state changes.
            return;
        }
        ClearRawVbaBytes();
        RefreshModuleList(_modules.Count - 1);
    }

    private async void OnExportModuleClick(object? sender, RoutedEventArgs e)
    {
        var mod = ModuleListBox.SelectedItem as VbaModuleModel;
        if (mod == null) return;
        var path = await Platform.MacDialogHelper.SaveFileAsync(this, "VBA モジュール エクスポート", mod.Name + ".bas", "bas", ("VBA モジュール", new[] { "bas" }), ("JSON", new[] { "json" }));
        // An empty path, such as from a cancelled save, skips the write. Export does not modify
        // modules or raw bytes.
        if (!string.IsNullOrEmpty(path)) VbaEditorService.SaveMacroToFile(path, mod.Code, mod.Name);
    }

    private void OnImmediateKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            // The Return key is consumed so the input box does not take it as a newline.
            e.Handled = true;
            EvalImmediate();
        }
    }

    private void OnEvalImmediateClick(object? sender, RoutedEventArgs e)
    {
        EvalImmediate();
    }

    private void EvalImmediate()
    {
        var code = ImmediateInputBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(code)) return;
        // The input is echoed with "> " before evaluation, so either the result or the error
        // appears beneath it. Each evaluation builds a new runtime and passes all modules.
        ImmediateLogBox.Text = (ImmediateLogBox.Text ?? string.Empty) + "> " + code + Environment.NewLine;
        try
        {
            var result = VbaEditorService.EvaluateImmediate(code, BuildRuntime(), _modules);
            if (!string.IsNullOrEmpty(result))
                ImmediateLogBox.Text += result + Environment.NewLine;
        }
        catch (Exception ex)
        {
            ImmediateLogBox.Text += "[Error] " + ex.Message + Environment.NewLine;
        }
        // The input is cleared whether evaluation succeeded or threw, and the caret moves to the
        // end of the log.
        ImmediateInputBox.Text = string.Empty;
        ImmediateLogBox.CaretIndex = (ImmediateLogBox.Text?.Length) ?? 0;
    }
}
