/*
 * Exposes a Word document model to VBA scripts: the document, its paragraph and table collections,
 * a paragraph with its range and font, a whole-document range, a table and a table cell. The
 * wrappers hold references to the live model and create new wrappers on each access. The document
 * keeps paragraphs and tables both in their own lists and in Blocks, the combined list in document
 * order, so each insertion or clear here updates both. Collection indexes are 1-based for scripts.
 */
using DaldeTix.Core.Word;

namespace DaldeTix.Core.VBA;

// ---------- WordDocument ----------

public sealed class VbaWordDocument : IVbaObject
{
    public WordDocumentModel Document { get; }

    public VbaWordDocument(WordDocumentModel doc) { Document = doc; }

    /// <summary>
    /// Unlike the other wrappers here, an unknown member name throws VbaRuntimeException instead of
    /// returning null.
    /// </summary>
    public object? GetMember(string name) => name.ToUpperInvariant() switch
    {
        "NAME" or "TITLE" => Document.Title,
        "PARAGRAPHS" => new VbaWordParagraphs(Document),
        "TABLES" => new VbaWordTables(Document),
        "CONTENT" => new VbaWordDocRange(Document),
        _ => throw new VbaRuntimeException("Unknown Document member: " + name),
    };

    public void SetMember(string name, object? value)
    {
        if (name.Equals("Title", StringComparison.OrdinalIgnoreCase))
            Document.Title = VbaValueHelper.ToStr(value);
    }

    /// <summary>
    /// Range called as a method returns a whole-document range, and Paragraphs(i) and Tables(i)
    /// forward to the collection's Item. The null-forgiving cast holds because GetMember returns a
    /// non-null wrapper for both names.
    /// </summary>
    public object? InvokeMethod(string name, List<object?> args)
        => name.Equals("Range", StringComparison.OrdinalIgnoreCase) ? new VbaWordDocRange(Document)
            : name.ToUpperInvariant() is "PARAGRAPHS" or "TABLES" ? ((IVbaObject)GetMember(name)!).InvokeMethod("Item", args) : null;

    public object? GetDefaultValue() => Document.Title;
    /// <summary>
    /// Assigning a value to the document object itself sets its title.
    /// </summary>
    public void SetDefaultValue(object? value) => Document.Title = VbaValueHelper.ToStr(value);
}

public sealed class VbaWordParagraphs : IVbaObject, IEnumerable<VbaWordParagraph>
{
    private readonly WordDocumentModel _doc;

    public VbaWordParagraphs(WordDocumentModel doc) { _doc = doc; }

    public object? GetMember(string name)
        => name.Equals("Count", StringComparison.OrdinalIgnoreCase) ? _doc.Paragraphs.Count : null;

    public void SetMember(string name, object? value) { }

    public object? InvokeMethod(string name, List<object?> args)
    {
        if (name.Equals("Item", StringComparison.OrdinalIgnoreCase) && args.Count > 0)
        {
            // Item(1) maps to the first paragraph; 0 or an index past the count falls through and
            // yields null.
            var idx = VbaValueHelper.ToInt(args[0]) - 1;
            if (idx >= 0 && idx < _doc.Paragraphs.Count)
                return new VbaWordParagraph(_doc.Paragraphs[idx]);
        }
        if (name.Equals("Add", StringComparison.OrdinalIgnoreCase))
        {
            var para = new WordParagraphModel();
            // Add with empty or no text creates a paragraph with no runs at all.
            var text = args.Count > 0 ? VbaValueHelper.ToStr(args[0]) : string.Empty;
            if (!string.IsNullOrEmpty(text))
                para.Runs.Add(new WordRunModel { Text = text });
            _doc.Paragraphs.Add(para);
            // The new paragraph also goes at the end of Blocks, after any tables, keeping the
            // block order in step with the paragraph list.
            _doc.Blocks.Add(para);
            return new VbaWordParagraph(para);
        }
        return null;
    }

    public object? GetDefaultValue() => this;
    public void SetDefaultValue(object? value) { }

    public IEnumerator<VbaWordParagraph> GetEnumerator()
        => _doc.Paragraphs.Select(p => new VbaWordParagraph(p)).GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class VbaWordParagraph : IVbaObject
{
    private readonly WordParagraphModel _para;
    public VbaWordParagraph(WordParagraphModel para) { _para = para; }

    public object? GetMember(string name) => name.ToUpperInvariant() switch
    {
        "RANGE" => new VbaWordParaRange(_para),
        "TEXT" => _para.FullText,
        _ => null,
    };

    public void SetMember(string name, object? value)
    {
        if (name.Equals("Text", StringComparison.OrdinalIgnoreCase))
        {
            // Setting Text drops every run, and their formatting with them, and puts the whole
            // value into a single plain run.
            _para.Runs.Clear();
            _para.Runs.Add(new WordRunModel { Text = VbaValueHelper.ToStr(value) });
        }
    }

    public object? InvokeMethod(string name, List<object?> args) => null;
    public object? GetDefaultValue() => _para.FullText;
    public void SetDefaultValue(object? value) => SetMember("Text", value);
}

public sealed class VbaWordParaRange : IVbaObject
{
    private readonly WordParagraphModel _para;
    public VbaWordParaRange(WordParagraphModel para) { _para = para; }

    public object? GetMember(string name) => name.ToUpperInvariant() switch
    {
        "TEXT" => _para.FullText,
        "FONT" => new VbaWordParaFont(_para),
        _ => null,
    };

    public void SetMember(string name, object? value)
    {
        if (name.Equals("Text", StringComparison.OrdinalIgnoreCase))
        {
            _para.Runs.Clear();
            _para.Runs.Add(new WordRunModel { Text = VbaValueHelper.ToStr(value) });
        }
    }

    public object? InvokeMethod(string name, List<object?> args)
    {
        // The text argument is read before the name is checked; names other than the two inserts
        // change nothing, and every call returns null.
        var text = args.Count > 0 ? VbaValueHelper.ToStr(args[0]) : string.Empty;
        // InsertAfter appends a run and InsertBefore puts one at index 0, so existing runs and
        // their formatting stay.
        if (name.Equals("InsertAfter", StringComparison.OrdinalIgnoreCase))
            _para.Runs.Add(new WordRunModel { Text = text });
        else if (name.Equals("InsertBefore", StringComparison.OrdinalIgnoreCase))
            _para.Runs.Insert(0, new WordRunModel { Text = text });
        return null;
    }

    public object? GetDefaultValue() => _para.FullText;
    public void SetDefaultValue(object? value) => SetMember("Text", value);
}

public sealed class VbaWordParaFont : IVbaObject
{
    private readonly WordParagraphModel _para;
    public VbaWordParaFont(WordParagraphModel para) { _para = para; }

    public object? GetMember(string name)
    {
        // Reads describe the first run only; a paragraph with no runs reports the defaults below,
        // such as size 11.0.
        var first = _para.Runs.FirstOrDefault();
        return name.ToUpperInvariant() switch
        {
            "BOLD" => first?.IsBold ?? false,
            "ITALIC" => first?.IsItalic ?? false,
            "SIZE" => first?.FontSizePt ?? 11.0,
            "NAME" => first?.FontFamily ?? "Yu Gothic UI",
            _ => null,
        };
    }

    public void SetMember(string name, object? value)
    {
        // Writes apply to every run; a paragraph with no runs is left unchanged, and unknown names
        // loop without effect.
        foreach (var run in _para.Runs)
        {
            switch (name.ToUpperInvariant())
            {
                case "BOLD": run.IsBold = VbaValueHelper.ToBool(value); break;
                case "ITALIC": run.IsItalic = VbaValueHelper.ToBool(value); break;
                case "SIZE": run.FontSizePt = VbaValueHelper.ToDouble(value); break;
                case "NAME": run.FontFamily = VbaValueHelper.ToStr(value); break;
                case "COLOR": run.TextColorHex = VbaValueHelper.ColorRefToHex(VbaValueHelper.ToInt(value)); break;
            }
        }
    }

    public object? InvokeMethod(string name, List<object?> args) => null;
    public object? GetDefaultValue() => this;
    public void SetDefaultValue(object? value) { }
}

public sealed class VbaWordDocRange : IVbaObject
{
    private readonly WordDocumentModel _doc;
    public VbaWordDocRange(WordDocumentModel doc) { _doc = doc; }

    /// <summary>
    /// Text joins each paragraph's FullText with Environment.NewLine; table contents are left out
    /// of the result.
    /// </summary>
    public object? GetMember(string name)
        => name.Equals("Text", StringComparison.OrdinalIgnoreCase)
            ? string.Join(Environment.NewLine, _doc.Paragraphs.Select(p => p.FullText))
            : null;

    public void SetMember(string name, object? value)
    {
        if (name.Equals("Text", StringComparison.OrdinalIgnoreCase))
        {
            // Replace whole document content with the given text
            _doc.Paragraphs.Clear();
            // Tables are cleared along with paragraphs and Blocks, so no block is left referring
            // to removed content.
            _doc.Tables.Clear();
            _doc.Blocks.Clear();
            // Line endings are normalized before splitting: "a\r\nb" gives two paragraphs, and an
            // empty string still gives one empty paragraph because Split returns one element.
            foreach (var line in VbaValueHelper.ToStr(value).Replace("\r\n", "\n").Split('\n'))
            {
                var p = new Core.Word.WordParagraphModel();
                p.Runs.Add(new WordRunModel { Text = line });
                _doc.Paragraphs.Add(p);
                _doc.Blocks.Add(p);
            }
        }
    }

    public object? InvokeMethod(string name, List<object?> args)
    {
        // Each insert adds a whole paragraph holding the text, even when that text is empty; other
        // names do nothing.
        var text = args.Count > 0 ? VbaValueHelper.ToStr(args[0]) : string.Empty;
        if (name.Equals("InsertAfter", StringComparison.OrdinalIgnoreCase))
        {
            var para = new WordParagraphModel();
            para.Runs.Add(new WordRunModel { Text = text });
            _doc.Paragraphs.Add(para);
            _doc.Blocks.Add(para);
        }
        else if (name.Equals("InsertBefore", StringComparison.OrdinalIgnoreCase))
        {
            var para = new WordParagraphModel();
            para.Runs.Add(new WordRunModel { Text = text });
            // InsertBefore puts the paragraph at index 0 of both lists, ahead of any leading table
            // in Blocks.
            _doc.Paragraphs.Insert(0, para);
            _doc.Blocks.Insert(0, para);
        }
        return null;
    }

    public object? GetDefaultValue() => GetMember("Text");
    public void SetDefaultValue(object? value) => SetMember("Text", value);
}

public sealed class VbaWordTables : IVbaObject
{
    private readonly WordDocumentModel _doc;
    public VbaWordTables(WordDocumentModel doc) { _doc = doc; }

    public object? GetMember(string name)
        => name.Equals("Count", StringComparison.OrdinalIgnoreCase) ? _doc.Tables.Count : null;

    public void SetMember(string name, object? value) { }

    public object? InvokeMethod(string name, List<object?> args)
    {
        if (name.Equals("Item", StringComparison.OrdinalIgnoreCase) && args.Count > 0)
        {
            var idx = VbaValueHelper.ToInt(args[0]) - 1;
            if (idx >= 0 && idx < _doc.Tables.Count)
                return new VbaWordTable(_doc.Tables[idx]);
        }
        if (name.Equals("Add", StringComparison.OrdinalIgnoreCase))
        {
            // Rows and columns default to 2 and are raised to at least 1: Add(3) gives a 3x2
            // table, and Add(0, 5) gives 1x5.
            var rows = args.Count > 0 ? Math.Max(1, VbaValueHelper.ToInt(args[0])) : 2;
            var cols = args.Count > 1 ? Math.Max(1, VbaValueHelper.ToInt(args[1])) : 2;
            // RowCount and ColumnCount are set to match the cell grid filled in below.
            var table = new WordTableModel { RowCount = rows, ColumnCount = cols };
            for (var r = 0; r < rows; r++)
            {
                var row = new List<WordTableCellModel>();
                for (var c = 0; c < cols; c++)
                    row.Add(new WordTableCellModel());
                table.Rows.Add(row);
            }
            _doc.Tables.Add(table);
            // The table is appended after the last block, so it follows all existing content in
            // document order.
            _doc.Blocks.Add(table);
            return new VbaWordTable(table);
        }
        return null;
    }

    public object? GetDefaultValue() => this;
    public void SetDefaultValue(object? value) { }
}

public sealed class VbaWordTable : IVbaObject
{
    private readonly WordTableModel _table;
    public VbaWordTable(WordTableModel table) { _table = table; }

    /// <summary>
    /// The table exposes no properties; its only entry point is the Cell method.
    /// </summary>
    public object? GetMember(string name) => null;
    public void SetMember(string name, object? value) { }

    public object? InvokeMethod(string name, List<object?> args)
    {
        if (name.Equals("Cell", StringComparison.OrdinalIgnoreCase) && args.Count >= 2)
        {
            // Cell(row, col) is 1-based; the column bound is checked against the chosen row's own
            // length, and any miss returns null.
            var r = VbaValueHelper.ToInt(args[0]) - 1;
            var c = VbaValueHelper.ToInt(args[1]) - 1;
            if (r >= 0 && r < _table.Rows.Count && c >= 0 && c < _table.Rows[r].Count)
                return new VbaWordTableCell(_table.Rows[r][c]);
        }
        return null;
    }

    public object? GetDefaultValue() => this;
    public void SetDefaultValue(object? value) { }
}

public sealed class VbaWordTableCell : IVbaObject
{
    private readonly WordTableCellModel _cell;
    public VbaWordTableCell(WordTableCellModel cell) { _cell = cell; }

    /// <summary>
    /// Range and Text both return this same wrapper, so Cell(1, 1).Range.Text resolves to the cell,
    /// and its default value gives the text.
    /// </summary>
    public object? GetMember(string name)
        => name.Equals("Range", StringComparison.OrdinalIgnoreCase)
        || name.Equals("Text", StringComparison.OrdinalIgnoreCase)
            ? this : null;

    /// <summary>
    /// Any member name writes the cell text, so assigning to .Text or to .Range sets the same
    /// value.
    /// </summary>
    public void SetMember(string name, object? value) => _cell.Text = VbaValueHelper.ToStr(value);
    public object? InvokeMethod(string name, List<object?> args) => null;
    public object? GetDefaultValue() => _cell.Text;
    public void SetDefaultValue(object? value) => _cell.Text = VbaValueHelper.ToStr(value);
}
