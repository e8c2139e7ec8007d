/*
 * Runs find and replace by handing work to its owner: each action button packs the find text,
 * replacement text and case option into a request and raises its own event, and the owner can
 * report results back through SetStatus.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace DaldeTix.Mac.UI.Controls;

public sealed record FindReplaceRequest(
    string FindText, string ReplaceText, bool MatchCase);

public partial class FindReplaceDialog : Window
{
    public event EventHandler<FindReplaceRequest>? FindNextRequested;
    public event EventHandler<FindReplaceRequest>? ReplaceRequested;
    public event EventHandler<FindReplaceRequest>? ReplaceAllRequested;

    public FindReplaceDialog()
    {
        InitializeComponent();
        // Focus moves to the find box on Opened, so typing goes straight there once the window
        // shows.
        Opened += (_, _) => FindBox.Focus();
    }

    public void SetStatus(string text) => StatusLabel.Text = text;

    /// <summary>
    /// Null text becomes empty strings and an unset checkbox means case-insensitive, so handlers
    /// never see null.
    /// </summary>
    private FindReplaceRequest BuildRequest() => new(
        FindBox.Text ?? "",
        ReplaceBox.Text ?? "",
        MatchCaseCheck.IsChecked ?? false);

    private void OnFindNextClick(object? sender, RoutedEventArgs e)
    {
        // With no find text, no event is raised.
        if (string.IsNullOrEmpty(FindBox.Text)) return;
        FindNextRequested?.Invoke(this, BuildRequest());
    }

    private void OnReplaceClick(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(FindBox.Text)) return;
        ReplaceRequested?.Invoke(this, BuildRequest());
    }

    private void OnReplaceAllClick(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(FindBox.Text)) return;
        ReplaceAllRequested?.Invoke(this, BuildRequest());
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
