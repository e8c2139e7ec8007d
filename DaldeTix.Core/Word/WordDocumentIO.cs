/*
 * Routes loading and saving of word-processing documents to a format service chosen by the
 * lower-cased file extension. Load returns an empty model for a missing file, and Save does
 * nothing for a blank path. Any extension not listed, including .docx, goes to DocxService. Plain
 * text is handled here, with one paragraph per line.
 */
using DaldeTix.Core.Common;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace DaldeTix.Core.Word;

public static class WordDocumentIO
{
    public static WordDocumentModel Load(string filePath)
    {
        if (!File.Exists(filePath)) return new WordDocumentModel();

        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        return ext switch
        {
            ".doc" => new DocBinaryService().LoadDocument(filePath),
            ".rtf" => new RtfService().LoadDocument(filePath),
            ".jtd" or ".jtt" or ".jfw" or ".jsw" => new IchitaroFilter().LoadDocument(filePath),
            ".txt" => LoadPlainText(filePath),
            _ => new DocxService().LoadDocument(filePath)
        };
    }

    public static void Save(WordDocumentModel model, string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return;

        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        switch (ext)
        {
            case ".doc":
                new DocBinaryService().SaveDocument(model, filePath);
                break;
            case ".rtf":
                new RtfService().SaveDocument(model, filePath);
                break;
            // Only .jtd and .jtt are written by IchitaroFilter; .jfw and .jsw reach the default
            // branch and are written by DocxService.
            case ".jtd":
            case ".jtt":
                new IchitaroFilter().SaveJtd(model, filePath);
                break;
            case ".txt":
                SavePlainText(model, filePath);
                break;
            default:
                new DocxService().SaveDocument(model, filePath);
                break;
        }
    }

    /// <summary>
    /// The bytes are decoded by EncodingInit.DecodeAuto and CRLF is normalised to LF. The empty
    /// element left by a final newline is dropped, so "a\nb\n" gives two paragraphs, while an empty
    /// file gives one empty paragraph.
    /// </summary>
    private static WordDocumentModel LoadPlainText(string filePath)
    {
        var doc = new WordDocumentModel { Title = Path.GetFileNameWithoutExtension(filePath) };
        var text = EncodingInit.DecodeAuto(File.ReadAllBytes(filePath));
        var lines = text.Replace("\r\n", "\n").Split('\n');
        if (lines.Length > 1 && lines[^1].Length == 0) lines = lines[..^1];
        foreach (var line in lines)
        {
            var para = new WordParagraphModel();
            para.Runs.Add(new WordRunModel { Text = line, FontFamily = "Yu Gothic UI", FontSizePt = 10.5 });
            doc.Paragraphs.Add(para);
            doc.Blocks.Add(para);
        }
        return doc;
    }

    /// <summary>
    /// Reads only Blocks, so a model with content only in Paragraphs or Tables saves as an empty
    /// file. Table rows are written as cell Text joined by tabs, one line per row.
    /// </summary>
    private static void SavePlainText(WordDocumentModel model, string filePath)
    {
        var sb = new StringBuilder();
        foreach (var block in model.Blocks)
        {
            if (block is WordParagraphModel p)
                sb.AppendLine(p.FullText);
            else if (block is WordTableModel t)
                foreach (var row in t.Rows)
                    sb.AppendLine(string.Join("\t", row.Select(c => c.Text)));
        }
        File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
    }
}
