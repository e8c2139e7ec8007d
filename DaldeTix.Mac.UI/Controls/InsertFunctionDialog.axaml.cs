/*
 * A modal picker that filters the function catalog by category and search text, shows the
 * highlighted function's syntax and description, and on confirmation hands back an empty-call
 * formula. Search edits and category changes both go through RefreshList, which selects the first
 * match so OnSelectionChanged fills the detail text. OK and double-tap close the window with true
 * only while a function is selected; Cancel closes with false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using DaldeTix.Core.Excel.Formula;

namespace DaldeTix.Mac.UI.Controls;

public partial class InsertFunctionDialog : Window
{
    /// <summary>
    /// A null Category is passed to FunctionCatalog.Search as no category filter; ToString supplies
    /// the text the combo box shows.
    /// </summary>
    private sealed record CategoryOption(string Label, FunctionCategoryKind? Category)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Stays empty unless ConfirmSelection runs, so callers should read it only after the dialog
    /// closes with true.
    /// </summary>
    public string SelectedFormulaStub { get; private set; } = string.Empty;

    public InsertFunctionDialog()
    {
        InitializeComponent();
        Platform.MacDialogHelper.FitToWorkArea(this, 560d, 490d);

        InitCategories();
        RefreshList();

        Opened += (_, _) => SearchBox.Focus();
    }

    private void InitCategories()
    {
        var options = new List<CategoryOption>
        {
            new("すべて表示", null),
            new("検索/行列・動的配列", FunctionCategoryKind.Lookup),
            new("論理・LAMBDA", FunctionCategoryKind.Logical),
            new("数学/三角", FunctionCategoryKind.MathTrig),
            new("統計", FunctionCategoryKind.Statistical),
            new("文字列操作", FunctionCategoryKind.Text),
            new("日付/時刻", FunctionCategoryKind.DateTime),
            new("財務", FunctionCategoryKind.Financial),
            new("データベース", FunctionCategoryKind.Database),
            new("エンジニアリング", FunctionCategoryKind.Engineering),
            new("情報", FunctionCategoryKind.Information)
        };

        CategoryCombo.ItemsSource = options;
        CategoryCombo.SelectedIndex = 0;
    }

    private void OnSearchChanged(object? sender, TextChangedEventArgs e)
    {
        RefreshList();
    }

    private void OnCategoryChanged(object? sender, SelectionChangedEventArgs e)
    {
        RefreshList();
    }

    private void RefreshList()
    {
        // Handlers can fire before these named controls are assigned, so the refresh is skipped
        // until both exist.
        if (CategoryCombo == null || FunctionListBox == null)
        {
            return;
        }

        var selected = CategoryCombo.SelectedItem as CategoryOption;
        var category = selected?.Category;

        var items = FunctionCatalog.Search(SearchBox?.Text, category).ToList();
        FunctionListBox.ItemsSource = items;

        // Selecting index 0 makes OnSelectionChanged update the details; with no matches that
        // handler sees no selection and leaves them alone, so they are reset here.
        if (items.Count > 0)
        {
            FunctionListBox.SelectedIndex = 0;
        }
        else
        {
            SyntaxText.Text = string.Empty;
            DescText.Text = "該当する関数がありません。";
        }
    }

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (FunctionListBox.SelectedItem is FunctionMetadata fn)
        {
            SyntaxText.Text = fn.Syntax;
            DescText.Text = fn.Description;
        }
    }

    private void OnFunctionDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        ConfirmSelection();
    }

    private void OnOkClick(object? sender, RoutedEventArgs e)
    {
        ConfirmSelection();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }

    private void ConfirmSelection()
    {
        // With nothing selected the dialog stays open and SelectedFormulaStub is unchanged.
        if (FunctionListBox.SelectedItem is FunctionMetadata fn)
        {
            // For example, a function named SUM yields "=SUM()".
            SelectedFormulaStub = "=" + fn.Name + "()";
            Close(true);
        }
    }
}
