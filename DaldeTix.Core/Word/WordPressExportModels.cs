/*
 * Export output formats; Html and HtmlAndText both equal CleanHtml.
 */
namespace DaldeTix.Core.Word;

public enum WordPressOutputFormat { CleanHtml, HtmlCode, Markdown, PlainText, Html = CleanHtml, HtmlAndText = CleanHtml }
