/*
 * Answers RPC calls from a Word add-in against the live document model, dispatching on the method
 * name. The document and active block index are fetched through delegates on each call, so a
 * request sees the current state. word.getDocumentData returns HTML, plain text and per-paragraph
 * details, optionally limited to the active block. word.insertText appends a paragraph, and
 * word.replaceSelection rewrites the active paragraph. Both call onMutated after changing the
 * model, and every branch returns an already completed task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DaldeTix.Core.Addins;
using DaldeTix.Core.Word;

namespace DaldeTix.UI.Controls;

/// <summary>
/// Word 版アドインブリッジ実装
/// </summary>
public sealed class WordAddinBridge : IOfficeAddinBridge
{
    private readonly Func<WordDocumentModel> _docGetter;
    private readonly Func<int> _activeBlockGetter;
    private readonly Action _onMutated;

    public OfficeHostKind HostKind => OfficeHostKind.Word;

    public WordAddinBridge(Func<WordDocumentModel> docGetter, Func<int> activeBlockGetter, Action onMutated)
    {
        _docGetter = docGetter;
        _activeBlockGetter = activeBlockGetter;
        _onMutated = onMutated;
    }

    public Task<object> HandleRpcAsync(string method, JsonElement args)
    {
        var doc = _docGetter();

        switch (method)
        {
            case "word.getDocumentData":
                // Only a scope property equal to selection narrows the export; otherwise
                // targetIndex stays null and the whole document is converted.
                bool isSelection = args.TryGetProperty("scope", out var scopeProp) && scopeProp.GetString() == "selection";
                int? targetIndex = isSelection ? _activeBlockGetter() : null;

                var options = new WordPressCopyOptions
                {
                    ShiftHeadingsToH2 = false,
                    RemoveEmptyBlocks = false,
                    Format = WordPressOutputFormat.Html
                };

                var result = WordPressCopyService.ConvertDocument(doc, options, targetIndex);
                
                IEnumerable<WordParagraphModel> paraList;
                // The paragraph list is narrowed only if the active block is in range and is a
                // paragraph; any other block at that index falls back to all of doc.Paragraphs.
                if (isSelection && targetIndex.HasValue && 
                    targetIndex.Value >= 0 && targetIndex.Value < doc.Blocks.Count &&
                    doc.Blocks[targetIndex.Value] is WordParagraphModel p)
                {
                    paraList = new[] { p };
                }
                else
                {
                    paraList = doc.Paragraphs;
                }

                // outline_level maps Heading1 to 1, Heading2 to 2, Heading3 to 3 and every other
                // level to 9; font_size and bold come from the first run, defaulting to 11 and
                // false for a paragraph with no runs.
                var pList = paraList.Select(p => new
                {
                    text = p.FullText,
                    style_name = string.IsNullOrEmpty(p.StyleId) ? p.HeadingLevel.ToString() : p.StyleId,
                    kind = p.HeadingLevel.ToString(),
                    outline_level = p.HeadingLevel == HeadingLevelKind.Heading1 ? 1 :
                                    p.HeadingLevel == HeadingLevelKind.Heading2 ? 2 :
                                    p.HeadingLevel == HeadingLevelKind.Heading3 ? 3 : 9,
                    align = p.Alignment.ToString(),
                    is_bullet = p.IsBullet,
                    font_size = p.Runs.FirstOrDefault()?.FontSizePt ?? 11,
                    bold = p.Runs.FirstOrDefault()?.IsBold ?? false
                }).ToList();

                return Task.FromResult<object>(new
                {
                    html = result.HtmlContent ?? string.Empty,
                    text = result.PlainContent,
                    paragraphs = pList
                });

            case "word.insertText":
                // A missing text property yields an empty paragraph rather than an error.
                string txt = args.TryGetProperty("text", out var t) ? (t.GetString() ?? string.Empty) : string.Empty;
                var para = new WordParagraphModel();
                para.Runs.Add(new WordRunModel { Text = txt, FontFamily = "Yu Gothic UI", FontSizePt = 11 });
                // The new paragraph is appended to both Paragraphs and Blocks, placing it at the
                // end of each.
                doc.Paragraphs.Add(para);
                doc.Blocks.Add(para);
                _onMutated();
                return Task.FromResult<object>(new { success = true });

            case "word.replaceSelection":
                string layout = args.TryGetProperty("text", out var rt) ? (rt.GetString() ?? string.Empty) : string.Empty;
                int curIdx = _activeBlockGetter();
                // If the active index is out of range or points at a non-paragraph block, nothing
                // changes and onMutated is not called, yet success is still reported.
                if (curIdx >= 0 && curIdx < doc.Blocks.Count)
                {
                    if (doc.Blocks[curIdx] is WordParagraphModel curPara)
                    {
                        // All existing runs and their formatting are dropped and replaced by one
                        // run holding the new text.
                        curPara.Runs.Clear();
                        curPara.Runs.Add(new WordRunModel { Text = layout, FontFamily = "Yu Gothic UI", FontSizePt = 11 });
                        _onMutated();
                    }
                }
                return Task.FromResult<object>(new { success = true });

            default:
                return Task.FromResult<object>(new { success = true });
        }
    }
}
