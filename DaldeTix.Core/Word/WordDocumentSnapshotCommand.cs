using System.Reflection;
using System.Runtime.CompilerServices;
using DaldeTix.Core.Models;

namespace DaldeTix.Core.Word;

/// <summary>
/// 文書全体の状態（本文・書式・ブロック・ページ設定など）を丸ごと退避して元に戻すコマンド。
/// 使い方（1 行）:
///   _undo.Execute(new WordDocumentSnapshotCommand(_document, () => run.Text = run.Text.Insert(off, s)));
/// 編集を渡さなければ「この時点に戻れる」記録だけを行い、呼び出し側がそのあと編集する:
///   _undo.Execute(new WordDocumentSnapshotCommand(_document)); run.IsBold = !run.IsBold;
/// 戻す・やり直すは同じ文書インスタンスの中身を入れ替えるので、_document の参照はそのまま使える
/// （ただし段落・ランの参照は取り直すこと）。
/// </summary>
public sealed class WordDocumentSnapshotCommand : IUndoableCommand
{
    private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    private readonly WordDocumentModel _document;
    private readonly Action? _edit;

    /// <summary>もう一方の状態（未実行なら null。戻した後はやり直し先の状態を持つ）</summary>
    private WordDocumentModel? _other;

    public WordDocumentSnapshotCommand(WordDocumentModel document, Action? edit = null)
    {
        _document = document;
        _edit = edit;
    }

    /// <summary>
    /// The first call saves a deep copy and then runs the edit, so the copy holds the state before
    /// the edit. Later calls are redo and swap the states back.
    /// </summary>
    public void Execute()
    {
        if (_other == null)
        {
            _other = (WordDocumentModel)DeepCopy(_document, new Dictionary<object, object>(ReferenceEqualityComparer.Instance))!;
            _edit?.Invoke();
        }
        else
        {
            Swap();
        }
    }

    public void Undo()
    {
        if (_other != null) Swap();
    }

    /// <summary>文書インスタンスと退避状態のフィールドを入れ替える。</summary>
    private void Swap()
    {
        // Fields are exchanged rather than the instance replaced, so references to the document
        // stay valid. DeclaredOnly limits this to fields declared on WordDocumentModel.
        foreach (var f in typeof(WordDocumentModel).GetFields(InstanceFields))
        {
            object? live = f.GetValue(_document);
            f.SetValue(_document, f.GetValue(_other));
            f.SetValue(_other, live);
        }
    }

    /// <summary>フィールド単位の深いコピー。同じオブジェクトの共有（Blocks と Paragraphs など）はコピー後も保つ。</summary>
    private static object? DeepCopy(object? source, Dictionary<object, object> copies)
    {
        if (source == null || source is string || source.GetType().IsValueType) return source;
        // Copies are recorded before their fields are filled, so cycles end and an object reached
        // twice is copied once.
        if (copies.TryGetValue(source, out var done)) return done;
        if (source is Array array)
        {
            var arrayCopy = (Array)array.Clone();
            copies[source] = arrayCopy;
            // Arrays of value-type elements are already fully copied by Clone.
            if (!array.GetType().GetElementType()!.IsValueType)
            {
                for (int i = 0; i < arrayCopy.Length; i++) arrayCopy.SetValue(DeepCopy(array.GetValue(i), copies), i);
            }
            return arrayCopy;
        }
        // Constructors and field initialisers do not run. Every instance field, including those on
        // base types, is set from the source.
        var copy = RuntimeHelpers.GetUninitializedObject(source.GetType());
        copies[source] = copy;
        for (var t = source.GetType(); t != null; t = t.BaseType)
        {
            foreach (var f in t.GetFields(InstanceFields)) f.SetValue(copy, DeepCopy(f.GetValue(source), copies));
        }
        return copy;
    }
}
