/*
 * Lets the user pick a function from FunctionCatalog, filtered by search text and category, and
 * returns it as a formula stub. The category combo is filled first. RefreshList then queries the
 * catalog and fills the list. ConfirmSelection writes SelectedFormulaStub and sets DialogResult,
 * which closes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DaldeTix.Core.Excel.Formula;

namespace DaldeTix.UI.Controls;

/// <summary>関数ダイアログ制御。</summary>
public partial class InsertFunctionDialog : Window
{
    public string SelectedFormulaStub { get; private set; } = string.Empty;

    public InsertFunctionDialog()
    {
        InitializeComponent();
        // Categories must be set up before the first RefreshList, because RefreshList reads the
        // combo's selected item to choose a category.
        InitCategories();
        RefreshList();
        Loaded += (_, _) => SearchBox.Focus();
    }

    private void InitCategories()
    {
        // The first entry has a null category, which RefreshList passes on to the catalog as no
        // category filter.
        var items = new List<CategoryOption>
        {
            new("すべて表示", null),
            new("検索/行列・動的配列", FunctionCategoryKind.Lookup),
            new("論理・LAMBDA", FunctionCategoryKind.Logical),
            new("数学/三角", FunctionCategoryKind.Math),
            new("統計", FunctionCategoryKind.Statistical),
            new("文字列操作", FunctionCategoryKind.Text),
            new("日付/時刻", FunctionCategoryKind.Date),
            new("財務", FunctionCategoryKind.Financial),
            new("データベース", FunctionCategoryKind.Database),
            new("エンジニアリング", FunctionCategoryKind.Engineering),
            new("情報", FunctionCategoryKind.Information),
        };

        CategoryCombo.ItemsSource = items;
        CategoryCombo.DisplayMemberPath = "Label";
        CategoryCombo.SelectedIndex = 0;
    }

    private void OnFilterChanged(object? sender, EventArgs? e)
    {
        RefreshList();
    }

    private void RefreshList()
    {
        var selectedCategory =
            (CategoryCombo.SelectedItem as CategoryOption)?.Category;

        // SearchBox?.Text passes null instead of throwing if the search box is not yet set.
        var results = FunctionCatalog.Search(SearchBox?.Text, selectedCategory).ToList();
        FunctionListBox.ItemsSource = results;

        // Selecting the first match means a function is selected whenever results exist, so OK has
        // something to confirm right away.
        if (results.Count > 0)
        {
            FunctionListBox.SelectedIndex = 0;
        }
        else
        {
            SyntaxText.Text = string.Empty;
            DescText.Text = "該当する関数がありません。";
        }
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (FunctionListBox.SelectedItem is FunctionMetadata selectedFunc)
        {
            SyntaxText.Text = selectedFunc.Syntax;
            DescText.Text = selectedFunc.Description;
        }
    }

    private void OnFunctionDoubleClick(object sender, MouseButtonEventArgs e)
    {
        ConfirmSelection();
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        ConfirmSelection();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void ConfirmSelection()
    {
        // With no selection nothing happens and the dialog stays open; for a function named SUM
        // the stub is =SUM().
        if (FunctionListBox.SelectedItem is FunctionMetadata selectedFunc)
        {
            SelectedFormulaStub = $"={selectedFunc.Name}()";
            DialogResult = true;
        }
    }

    private sealed record CategoryOption(string Label, FunctionCategoryKind? Category);
}
