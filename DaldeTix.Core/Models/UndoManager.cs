/*
 * Keeps done commands in a list capped at MaxDepth, newest last, and undone ones on a stack.
 * Execute runs and records a command; Undo reverses the newest one and pushes it for Redo, which
 * runs it again and puts it back in the list.
 */
namespace DaldeTix.Core.Models;

/// <summary>
/// 元に戻す／やり直すの履歴。編集は Execute で実行と同時に記録する。
/// 新しい編集を記録すると、やり直し履歴は消える。
/// </summary>
public sealed class UndoManager
{
    /// <summary>保持する元に戻す履歴の上限（古いものから捨てる）</summary>
    private const int MaxDepth = 100;

    /// <summary>
    /// A linked list lets the oldest entry be dropped from the front while Undo takes the newest
    /// from the back.
    /// </summary>
    private readonly LinkedList<IUndoableCommand> _undo = new();
    private readonly Stack<IUndoableCommand> _redo = new();

    public bool CanUndo => _undo.Count > 0;

    public bool CanRedo => _redo.Count > 0;

    /// <summary>コマンドを実行して履歴に積む。</summary>
    public void Execute(IUndoableCommand command)
    {
        command.Execute();
        _undo.AddLast(command);
        if (_undo.Count > MaxDepth) _undo.RemoveFirst();
        _redo.Clear();
    }

    /// <summary>直前の編集を取り消す。取り消すものが無ければ false。</summary>
    public bool Undo()
    {
        if (_undo.Last is not { } node) return false;
        _undo.RemoveLast();
        node.Value.Undo();
        _redo.Push(node.Value);
        return true;
    }

    /// <summary>取り消した編集をやり直す。やり直すものが無ければ false。</summary>
    public bool Redo()
    {
        if (!_redo.TryPop(out var command)) return false;
        command.Execute();
        _undo.AddLast(command);
        return true;
    }

    /// <summary>履歴をすべて捨てる（文書を開き直したときなど）。</summary>
    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
    }
}
