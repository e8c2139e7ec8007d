/*
 * Hosts a macro editor over a caller-owned list of VBA modules. Selecting a module loads its code
 * into the editor. Each user edit is written back to that module, clears any raw VBA project bytes
 * held by the host workbook, Word document or presentation, and raises the caller's callback. The
 * procedure drop-down is rebuilt from all modules after each change. Running a macro or evaluating
 * an immediate line builds a fresh runtime bound to the same host models, and that runtime routes
 * Debug.Print, MsgBox and InputBox back into this window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DaldeTix.Core.VBA;
using DaldeTix.Core.Excel;
using DaldeTix.Core.Word;
using DaldeTix.Core.PowerPoint;

namespace DaldeTix.UI.Controls;

public partial class VbaIdeWindow : Window
{
    /// <summary>
    /// This is the caller's own list, not a copy, so adding, removing and editing modules here
    /// changes it directly.
    /// </summary>
    private readonly List<VbaModuleModel> _modules;
    private readonly SpreadsheetWorkbookModel? _workbook;
    private readonly WordDocumentModel? _wordDoc;
    private readonly PresentationModel? _presentation;
    /// <summary>
    /// Raised after each user code edit and after each successful run; module add, delete, import
    /// and sample insertion do not raise it.
    /// </summary>
    private readonly Action? _onExecutedOrChanged;
    /// <summary>
    /// Set while code is pushed into CodeTextBox from code, so OnCodeChanged ignores that
    /// TextChanged. The load then raises no callback and keeps the raw bytes.
    /// </summary>
    private bool _suppressCodeChange;

    /// <summary>
    /// VBA IDEウィンドウを初期化します。
    /// </summary>
    /// <param name="modules">編集対象のVBAモジュール一覧</param>
    /// <param name="workbook">連結したExcelワークブックモデル（あれば）</param>
    public VbaIdeWindow(
        List<VbaModuleModel> modules,
        SpreadsheetWorkbookModel? workbook = null,
        WordDocumentModel? wordDoc = null,
        PresentationModel? presentation = null,
        Action? onExecutedOrChanged = null)
    {
        InitializeComponent();
        WindowBoundsHelper.FitToWorkArea(this, preferredWidth: 920, preferredHeight: 580);
        _modules = modules;
        _workbook = workbook;
        _wordDoc = wordDoc;
        _presentation = presentation;
        _onExecutedOrChanged = onExecutedOrChanged;

        // An empty list gets one starter module with a sample that fits the host, so there is
        // always a module to select. This also adds the module to the caller's list.
        if (_modules.Count == 0)
        {
            _modules.Add(new VbaModuleModel
            {
                Name = "Module1",
                Code = GetDefaultSampleForHost()
            });
        }

        RefreshModuleList(selectIndex: 0);
    }

    private string GetDefaultSampleForHost()
    {
        // When both a Word document and a presentation are given, the Word sample wins; with
        // neither, the service's generic sample is used.
        if (_wordDoc is not null)
        {
            return "Sub WordSample()\n    ActiveDocument.Paragraphs.Add \"VBAマクロから追加された段落です！\"\n    Debug.Print \"Word Macro OK\"\nEnd Sub\n";
        }
        if (_presentation is not null)
        {
            return "Sub SlideSample()\n    Slides.Add\n    Debug.Print \"Slides=\" & Slides.Count\nEnd Sub\n";
        }
        return VbaEditorService.GetSampleMacro();
    }

    private void RefreshModuleList(int selectIndex)
    {
        // Nulling ItemsSource first makes the ListBox re-read the same List instance, which gives
        // no change notification and would not refresh if reassigned as is.
        ModuleListBox.ItemsSource = null;
        ModuleListBox.ItemsSource = _modules;
        if (_modules.Count > 0)
        {
            // Clamp keeps the index in range. After a fifth module is added, index 4 selects it,
            // and a request past the end lands on the last module.
            ModuleListBox.SelectedIndex = Math.Clamp(selectIndex, 0, _modules.Count - 1);
        }
        RefreshSubList();
    }

    private void OnModuleSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ModuleListBox.SelectedItem is not VbaModuleModel mod) return;
        // The flag wraps the assignment so that loading a module's code is not taken as an edit of
        // it.
        _suppressCodeChange = true;
        CodeTextBox.Text = mod.Code;
        _suppressCodeChange = false;
        UpdateLineNumbers();
        RefreshSubList();
    }

    private void OnCodeChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressCodeChange) return;
        if (ModuleListBox.SelectedItem is VbaModuleModel mod)
        {
            mod.Code = CodeTextBox.Text;
            // Each edit nulls the raw VBA project bytes on whichever host models exist. Add,
            // delete, import and sample insertion do the same.
            ClearRawVbaBytes();
            _onExecutedOrChanged?.Invoke();
            UpdateLineNumbers();
            RefreshSubList();
        }
    }

    private void ClearRawVbaBytes()
    {
        if (_workbook is not null) _workbook.RawVbaProjectBytes = null;
        if (_wordDoc is not null) _wordDoc.RawVbaProjectBytes = null;
        if (_presentation is not null) _presentation.RawVbaProjectBytes = null;
    }

    private void UpdateLineNumbers()
    {
        // The count is the number of '\n' separators plus one. "a\nb\n" splits into 3 parts, so
        // three numbers show, the last for the empty line after the final newline.
        int lines = Math.Max(1, CodeTextBox.Text.Split('\n').Length);
        var sb = new StringBuilder();
        for (int i = 1; i <= lines; i++)
        {
            sb.AppendLine(i.ToString());
        }
        LineNumbersText.Text = sb.ToString();
    }

    private void RefreshSubList()
    {
        // The current procedure name is kept so the rebuilt list can reselect it.
        string prev = SubCombo.SelectedItem?.ToString() ?? string.Empty;
        // Names come from every module, not just the selected one, with duplicates that differ
        // only in case removed.
        List<string> procs = VbaEditorService.GetAllProcedures(_modules)
                                             .Select(p => p.SubName)
                                             .Distinct(StringComparer.OrdinalIgnoreCase)
                                             .ToList();
        SubCombo.ItemsSource = procs;
        if (procs.Count > 0)
        {
            int idx = procs.FindIndex(n => n.Equals(prev, StringComparison.OrdinalIgnoreCase));
            // If the previous name is gone, the first procedure is selected. With no procedures,
            // the combo shows nothing.
            SubCombo.SelectedIndex = idx >= 0 ? idx : 0;
        }
    }

    private void OnCodeKeyDown(object sender, KeyEventArgs e)
    {
        // F5キーショートカットで実行
        if (e.Key == Key.F5)
        {
            // Marking the key handled keeps F5 from being processed further once the macro runs.
            e.Handled = true;
            RunSelectedMacro();
        }
    }

    private void OnRunClick(object sender, RoutedEventArgs e)
    {
        RunSelectedMacro();
    }

    private void RunSelectedMacro()
    {
        // This is null when no procedure is listed; the service then picks the Sub, and the log
        // labels it as the first Sub.
        string? procName = SubCombo.SelectedItem?.ToString();
        try
        {
            // Each run gets a new runtime and all modules, not only the selected one.
            VbaRuntime runtime = BuildRuntime();
            VbaEditorService.ExecuteModules(_modules, procName, runtime);
            // The callback fires only on success. An exception instead shows a message box and
            // writes to the debug pane.
            _onExecutedOrChanged?.Invoke();
            AppendDebug("[完了] プロシージャ '" + (procName ?? "(先頭Sub)") + "' を実行しました。");
        }
        catch (Exception ex)
        {
            MessageBox.Show("VBA実行エラー:\n" + ex.Message, "VBA エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            AppendDebug("[エラー] " + ex.Message);
        }
    }

    private VbaRuntime BuildRuntime()
    {
        // Host models the window did not receive stay null in the runtime.
        return new VbaRuntime
        {
            Workbook = _workbook,
            WordDocument = _wordDoc,
            Presentation = _presentation,
            OnDebugPrint = (s) => AppendDebug(s),
            OnMsgBox = (msg, title) =>
            {
                var res = MessageBox.Show(this, msg, string.IsNullOrEmpty(title) ? "JalraTia VBA" : title, MessageBoxButton.OK, MessageBoxImage.Information);
                // The button result is returned as its numeric value in text; with only an OK
                // button, pressing OK gives "1".
                return ((int)res).ToString();
            },
            OnInputBox = (msg) =>
            {
                // Builds a small modal prompt on each call, owned by this window and centred on
                // it.
                var promptWin = new Window
                {
                    Title = "InputBox",
                    Width = 360,
                    Height = 160,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this,
                    ResizeMode = ResizeMode.NoResize
                };
                var panel = new StackPanel { Margin = new Thickness(12) };
                panel.Children.Add(new TextBlock { Text = msg, Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap });
                var tb = new TextBox { Margin = new Thickness(0, 0, 0, 10) };
                panel.Children.Add(tb);
                var btn = new Button { Content = "OK", Width = 80, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right };
                // Only OK sets DialogResult to true. Closing the prompt any other way returns an
                // empty string, the same as empty input.
                btn.Click += (_, _) => { promptWin.DialogResult = true; };
                panel.Children.Add(btn);
                promptWin.Content = panel;
                if (promptWin.ShowDialog() == true)
                {
                    return tb.Text;
                }
                return string.Empty;
            }
        };
    }

    private void AppendDebug(string text)
    {
        // Shared by Debug.Print output and the run's completion and error lines; scrolling keeps
        // the newest line visible.
        DebugOutputBox.AppendText(text + Environment.NewLine);
        DebugOutputBox.ScrollToEnd();
    }

    // Buttons
    private void OnAddModuleClick(object sender, RoutedEventArgs e)
    {
        // Starts at count+1 and steps up until both the module name and its Module{n}_Macro Sub
        // name are free, ignoring case. With Module1 and Module3 present, n starts at 3, which is
        // taken, so Module4 is created.
        int n = _modules.Count + 1;
        while (_modules.Any(m => string.Equals(m.Name, $"Module{n}", StringComparison.OrdinalIgnoreCase))
               || VbaEditorService.GetAllProcedures(_modules).Any(p => string.Equals(p.SubName, $"Module{n}_Macro", StringComparison.OrdinalIgnoreCase)))
        {
            n++;
        }
        string name = $"Module{n}";
        // The new module gets one empty Sub so it appears in the procedure list at once.
        _modules.Add(new VbaModuleModel { Name = name, Code = "Sub " + name + "_Macro()\n    \nEnd Sub\n" });
        ClearRawVbaBytes();
        RefreshModuleList(_modules.Count - 1);
    }

    private void OnDeleteModuleClick(object sender, RoutedEventArgs e)
    {
        // The last remaining module cannot be deleted, and nothing happens without a selection.
        // After a delete, the first module is selected.
        if (_modules.Count <= 1 || ModuleListBox.SelectedIndex < 0) return;
        _modules.RemoveAt(ModuleListBox.SelectedIndex);
        ClearRawVbaBytes();
        RefreshModuleList(0);
    }

    private void OnInsertSampleClick(object sender, RoutedEventArgs e)
    {
        if (ModuleListBox.SelectedItem is VbaModuleModel mod)
        {
            // Replaces the module's entire code. The text box load is suppressed, so no callback
            // is raised here.
            mod.Code = GetDefaultSampleForHost();
            _suppressCodeChange = true;
            CodeTextBox.Text = mod.Code;
            _suppressCodeChange = false;
            ClearRawVbaBytes();
            UpdateLineNumbers();
            RefreshSubList();
        }
    }

    private void OnImportModuleClick(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "VBA ファイル (*.bas;*.json;*.txt)|*.bas;*.json;*.txt"
        };
        if (dlg.ShowDialog() == true)
        {
            try
            {
                // The name and code come from the file. On failure an error box is shown, and
                // nothing is added and no bytes are cleared.
                VbaMacroFile loaded = VbaEditorService.LoadMacroFromFile(dlg.FileName);
                _modules.Add(new VbaModuleModel { Name = loaded.Name, Code = loaded.Code });
            }
            catch (Exception ex)
            {
                MessageBox.Show("VBA モジュール読込エラー:\n" + ex.Message, "VBA エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            ClearRawVbaBytes();
            RefreshModuleList(_modules.Count - 1);
        }
    }

    private void OnExportModuleClick(object sender, RoutedEventArgs e)
    {
        if (ModuleListBox.SelectedItem is not VbaModuleModel mod) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "VBA モジュール (*.bas)|*.bas|JSON (*.json)|*.json",
            FileName = mod.Name + ".bas"
        };
        if (dlg.ShowDialog() == true)
        {
            // Saves the module's stored code, which matches the editor because each edit is
            // written back to the module.
            VbaEditorService.SaveMacroToFile(dlg.FileName, mod.Code, mod.Name);
        }
    }

    private void OnImmediateKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter is consumed, so it evaluates the line instead of reaching the input box.
            e.Handled = true;
            EvalImmediate();
        }
    }

    private void OnEvalImmediateClick(object sender, RoutedEventArgs e)
    {
        EvalImmediate();
    }

    private void EvalImmediate()
    {
        // Blank or whitespace-only input is ignored without any log entry.
        string text = ImmediateInputBox.Text.Trim();
        if (string.IsNullOrEmpty(text)) return;

        ImmediateLogBox.AppendText("> " + text + Environment.NewLine);
        try
        {
            VbaRuntime runtime = BuildRuntime();
            // Each evaluation gets a fresh runtime and all modules. An empty result logs only the
            // echoed input.
            string result = VbaEditorService.EvaluateImmediate(text, runtime, _modules);
            if (!string.IsNullOrEmpty(result))
            {
                ImmediateLogBox.AppendText(result + Environment.NewLine);
            }
        }
        catch (Exception ex)
        {
            ImmediateLogBox.AppendText("[Error] " + ex.Message + Environment.NewLine);
        }
        // The input is cleared after both success and error.
        ImmediateInputBox.Clear();
        ImmediateLogBox.ScrollToEnd();
    }
}
