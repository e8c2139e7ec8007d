/*
 * Exercises ProofreadingService. Analyze scans a WordDocumentModel paragraph by paragraph and
 * reports issues by rule kind, with positions and suggestions, along with text statistics.
 * ApplyFix and ApplyAllFixes write the suggestions back into the runs. The Doc helper keeps
 * Paragraphs and Blocks pointing at the same paragraph objects, which the tests that insert tables
 * or extra paragraphs into Blocks rely on.
 */
using DaldeTix.Core.Word;

namespace DaldeTix.Core.Tests;

public class ProofreadingTests
{
    private static WordDocumentModel Doc(params string[] paragraphs)
    {
        var doc = new WordDocumentModel();
        foreach (var text in paragraphs)
        {
            var p = new WordParagraphModel();
            p.Runs.Add(new WordRunModel { Text = text });
            doc.Paragraphs.Add(p);
            doc.Blocks.Add(p);
        }
        return doc;
    }

    [Fact]
    public void Analyze_FindsOneIssuePerRuleAndHonoursDisabledRules()
    {
        // There are ten paragraphs, each meant to trip exactly one rule, so with all rules on the
        // report must contain each rule kind exactly once.
        var doc = Doc(
            "私はは学生です。",
            "この機能を使用することができます。",
            "朝早く起きれないのです。",
            "完壁な計画です。",
            "これは例である。",
            "はい、、わかりました。",
            "「引用です。",
            "ＡＢＣ社です。",
            "Read teh manual.",
            "これはとても長い文章で、読み手にとって理解しにくい構成になっている可能性が高いので分けた方がよいでしょう。");
        // With a table at block 0, the first paragraph becomes block 1 while staying paragraph
        // number 1.
        doc.Blocks.Insert(0, new WordTableModel()); // 表はブロック番号だけ進める
        // A limit of 30 lets the long last sentence be reported while the shorter ones stay under
        // it.
        var options = new ProofreadOptions { LongSentenceLimit = 30 };

        var report = ProofreadingService.Analyze(doc, options);

        Assert.Equal(Enum.GetValues<ProofreadRuleKind>().Distinct().Order(), report.Issues.Select(i => i.RuleKind).Order());
        var dup = report.Issues[0];
        // In 私はは the duplicate は starts at index 2, and the empty suggestion means the fix deletes
        // it.
        Assert.Equal((1, 1, 2, "は", ""), (dup.BlockIndex, dup.ParagraphNumber, dup.StartIndex, dup.MatchedText, dup.SuggestedText));
        Assert.True(dup.CanAutoFix);
        var style = report.Issues.Single(i => i.RuleKind == ProofreadRuleKind.StyleMix);
        // The document is otherwise written in です/ます, so the lone である on block 5 is flagged with
        // です as its replacement.
        Assert.Equal((5, "である", "です"), (style.BlockIndex, style.MatchedText, style.SuggestedText));
        Assert.Equal("見られ", ProofreadingService.Analyze(Doc("見れる")).Issues.Single().SuggestedText);
        Assert.Equal("The", ProofreadingService.Analyze(Doc("Teh end")).Issues.Single().SuggestedText);
        Assert.Equal("ﾃｽﾄ", ProofreadingService.Analyze(Doc("ﾃｽﾄ")).Issues.Single().MatchedText);
        Assert.Equal("」", ProofreadingService.Analyze(Doc("a」「b」")).Issues.Single().MatchedText);

        options.DisabledRules.Add(ProofreadRuleKind.RaNuki);
        options.DisabledRules.Add(ProofreadRuleKind.StyleMix);
        var reduced = ProofreadingService.Analyze(doc, options);
        // Disabling two of the ten rules leaves eight issues.
        Assert.Equal(8, reduced.Issues.Count);
        Assert.DoesNotContain(reduced.Issues, i => i.RuleKind is ProofreadRuleKind.RaNuki or ProofreadRuleKind.StyleMix);
    }

    [Fact]
    public void Analyze_CountsCharactersSentencesAndStyles()
    {
        var report = ProofreadingService.Analyze(Doc("今日は晴れです。明日は雨だ。", "", "Hello world. Bye!"));

        // Lengths 14 + 0 + 17 give 31 characters, and dropping the two spaces gives 29. The empty
        // paragraph is not counted, and 。, . and ! end four sentences.
        Assert.Equal((31, 29, 2, 4), (report.TotalChars, report.NonSpaceChars, report.ParagraphCount, report.SentenceCount));
        Assert.Equal((1, 1), (report.DesuMasuCount, report.DaDearuCount));
        // Reading time is the non-space character count divided by 500 per minute, here 29/500
        // minutes.
        Assert.Equal(29 / 500.0, report.ReadMinutes, 6);
        // 同数の混在は だ・である 側を指摘する
        Assert.Equal(("だ", 12), (report.Issues.Single().MatchedText, report.Issues.Single().StartIndex));
    }

    [Fact]
    public void ApplyAllFixes_ReplacesAcrossRunsKeepingFirstRunFormat()
    {
        var doc = Doc("私はは学生です。", "Read teh manual  now.", "ＡＢＣ社です。");
        var p = new WordParagraphModel();
        p.Runs.Add(new WordRunModel { Text = "この機能を使用すること", IsBold = true });
        p.Runs.Add(new WordRunModel { IsTab = true });
        p.Runs.Add(new WordRunModel { Text = "ができます。" });
        doc.Blocks.Insert(1, p);
        doc.Paragraphs.Insert(1, p);
        // The issue is captured before any fix, so it still refers to the original text of the
        // first paragraph.
        var stale = ProofreadingService.Analyze(doc).Issues.First(i => i.BlockIndex == 0);

        // Four fixes apply: the duplicate は, teh, the double space and the full-width ＡＢＣ. The
        // redundant expression in the inserted paragraph stays because the tab run splits it.
        int applied = ProofreadingService.ApplyAllFixes(doc, new ProofreadOptions());

        Assert.Equal(4, applied);
        Assert.Equal(["私は学生です。", "この機能を使用すること\tができます。", "Read the manual now.", "ABC社です。"],
            doc.Paragraphs.Select(x => x.FullText));
        Assert.False(ProofreadingService.ApplyFix(doc, stale)); // 本文が変わった後の古い指摘は適用しない

        p.Runs.RemoveAt(1);
        // With the tab gone, the only remaining issue is the redundant expression, which now spans
        // both text runs.
        Assert.True(ProofreadingService.ApplyFix(doc, ProofreadingService.Analyze(doc).Issues.Single()));
        Assert.Equal("この機能を使用できます。", p.FullText);
        Assert.Equal(2, p.Runs.Count);
        Assert.True(p.Runs[0].IsBold);
        // The replacement lands in the first run, which keeps its bold, and the second run keeps
        // only the text after the match.
        Assert.Equal("この機能を使用でき", p.Runs[0].Text);
    }

    [Fact]
    public void ApplyAllFixes_RedundantExprKeepsTheEnding()
    {
        var doc = Doc("この機能を使用することが可能です。");

        ProofreadingService.ApplyAllFixes(doc, new ProofreadOptions());

        Assert.Equal("この機能を使用可能です。", doc.Paragraphs.Single().FullText);
    }
}
