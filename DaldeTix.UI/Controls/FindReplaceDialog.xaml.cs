/*
 * Collects find and replace input and hands it to subscribers of its three request events, which
 * do the actual searching and can report back through SetStatus. Each button snapshots the find
 * text, replace text and match-case box into a FindReplaceRequest, and no event is raised while
 * the find box is empty.
 */
using System;
using System.Windows;

namespace DaldeTix.UI.Controls;

/// <summary>検索と置換ダイアログ。</summary>
public partial class FindReplaceDialog : Window
{
    public event EventHandler<FindReplaceRequest>? FindNextRequested;
    public event EventHandler<FindReplaceRequest>? ReplaceRequested;
    public event EventHandler<FindReplaceRequest>? ReplaceAllRequested;

    public FindReplaceDialog()
    {
        InitializeComponent();
        // Focus goes to the find box once the window has loaded, so the user can type at once.
        Loaded += (_, _) => FindBox.Focus();
    }

    public void SetStatus(string text)
    {
        StatusLabel.Text = text;
    }

    private FindReplaceRequest BuildRequest()
    {
        return new FindReplaceRequest(
            FindText: FindBox.Text,
            ReplaceText: ReplaceBox.Text,
            MatchCase: MatchCaseCheck.IsChecked == true);
    }

    private void OnFindNextClick(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(FindBox.Text))
        {
            FindNextRequested?.Invoke(this, BuildRequest());
        }
    }

    private void OnReplaceClick(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(FindBox.Text))
        {
            ReplaceRequested?.Invoke(this, BuildRequest());
        }
    }

    private void OnReplaceAllClick(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(FindBox.Text))
        {
            ReplaceAllRequested?.Invoke(this, BuildRequest());
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

/// <summary>検索/置換リクエストデータ。</summary>
public record FindReplaceRequest(string FindText, string ReplaceText, bool MatchCase);
