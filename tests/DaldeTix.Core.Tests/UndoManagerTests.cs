/*
 * Checks UndoManager with WordDocumentSnapshotCommand. Undo and Redo restore the paragraph text,
 * the block list and the section settings as they stood on each side of a command. Executing a new
 * command discards the redo history.
 */
using DaldeTix.Core.Models;
using DaldeTix.Core.Word;

namespace DaldeTix.Core.Tests;

public class UndoManagerTests
{
    [Fact]
    public void SnapshotEdits_UndoAndRedoRestoreDocumentAndNewEditClearsRedo()
    {
        var doc = new WordDocumentModel();
        var para = new WordParagraphModel();
        para.Runs.Add(new WordRunModel { Text = "abc" });
        doc.Blocks.Add(para);
        doc.Paragraphs.Add(para);
        var undo = new UndoManager();

        undo.Execute(new WordDocumentSnapshotCommand(doc, () => para.Runs[0].Text += "d"));
        // This command has no action, so the edits made after Execute still belong to it, and its
        // undo rolls back both the orientation change and the added table.
        undo.Execute(new WordDocumentSnapshotCommand(doc)); // 記録だけして、その後に編集する
        doc.Section.IsLandscape = true;
        doc.Blocks.Add(new WordTableModel());

        Assert.True(undo.Undo());
        Assert.False(doc.Section.IsLandscape);
        Assert.Single(doc.Blocks);
        Assert.True(undo.Undo());
        Assert.Equal("abc", ((WordParagraphModel)doc.Blocks[0]).FullText);
        Assert.Same(doc.Blocks[0], doc.Paragraphs[0]); // Blocks と Paragraphs は同じ段落を指したまま
        // Both commands are undone, so nothing is left to undo.
        Assert.False(undo.Undo());

        Assert.True(undo.Redo());
        Assert.Equal("abcd", doc.Paragraphs[0].FullText);
        // The second redo brings back edits that were made outside the command, so redo restores a
        // state captured at undo time rather than rerunning an action.
        Assert.True(undo.Redo());
        Assert.Equal(2, doc.Blocks.Count);
        Assert.True(doc.Section.IsLandscape);

        undo.Undo();
        // Executing after an undo drops the second command's redo entry, and undoing the new
        // command returns to the state after the first edit.
        undo.Execute(new WordDocumentSnapshotCommand(doc, () => doc.Title = "new"));
        Assert.False(undo.CanRedo);
        Assert.False(undo.Redo());
        Assert.False(doc.Section.IsLandscape);
        Assert.True(undo.Undo());
        Assert.Equal("abcd", doc.Paragraphs[0].FullText);
    }
}
