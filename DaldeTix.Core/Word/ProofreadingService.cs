/*
 * Proofreads a WordDocumentModel and can apply fixes to it. Analyze makes one Scan per paragraph
 * block, all adding to a single shared issue list. Dictionary and regex rules run over each
 * paragraph's FullText while counts build up in the report, and the minority sentence style across
 * the whole document is flagged at the end. Each issue records a block index and a text position.
 * ApplyAllFixes runs Analyze again and applies fixable issues from the end backwards through
 * ApplyFix. ApplyFix checks that the matched text is still in place before ReplaceInRuns edits the
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DaldeTix.Core.Word;

/// <summary>
/// 文章校正。文書の段落（Blocks 順）を走査して統計と指摘を作り、自動修正を本文のランに反映する。
/// 位置は段落の FullText 上の文字位置（タブ・改行ランは 1 文字）。
/// </summary>
public static class ProofreadingService
{
    /// <summary>読了目安の速さ（空白を除く文字数／分）</summary>
    private const double CharsPerMinute = 500;

    // 冗長表現 → 簡潔な表現
    private static readonly Dictionary<string, string> RedundantExprs = new()
    {
        ["することができ"] = "でき", ["することが可能"] = "可能", ["頭痛が痛い"] = "頭痛がする", ["一番最初"] = "最初",
        ["まず最初に"] = "最初に", ["必ず必要"] = "必要", ["後で後悔"] = "後悔", ["違和感を感じ"] = "違和感を覚え",
        ["被害を被"] = "被害を受け", ["いまだ未"] = "未", ["過半数を超え"] = "過半数を占め", ["返事を返"] = "返事を",
    };

    // ら抜き言葉になりやすい一段動詞・カ変動詞の語幹（語幹＋「れ」＋活用語尾で検出）
    private static readonly Regex RaNukiRegex = new(
        "(見|来|寝|着|出|居|似|起き|借り|信じ|食べ|考え|決め|投げ|止め|覚え|答え|教え|逃げ|受け|助け|変え|調べ|比べ|感じ)れ(?=[るなたまずて])");

    // よくある誤字・誤変換
    private static readonly Dictionary<string, string> KanjiTypos = new()
    {
        ["専問"] = "専門", ["完壁"] = "完璧", ["講議"] = "講義", ["後始未"] = "後始末", ["絶対絶命"] = "絶体絶命",
        ["危機一発"] = "危機一髪", ["自我自賛"] = "自画自賛", ["異和感"] = "違和感", ["責任転化"] = "責任転嫁",
        ["一同に会"] = "一堂に会", ["有頂点"] = "有頂天", ["五里夢中"] = "五里霧中", ["無我無中"] = "無我夢中",
        ["興味深々"] = "興味津々", ["短刀直入"] = "単刀直入", ["始めまして"] = "初めまして", ["申し分け"] = "申し訳",
        ["確率する"] = "確立する", ["既製事実"] = "既成事実", ["意味慎重"] = "意味深長",
    };

    // よくある英単語のつづり誤り
    private static readonly Dictionary<string, string> EnglishTypos = new(StringComparer.OrdinalIgnoreCase)
    {
        ["teh"] = "the", ["adn"] = "and", ["recieve"] = "receive", ["seperate"] = "separate", ["occured"] = "occurred",
        ["definately"] = "definitely", ["untill"] = "until", ["wich"] = "which", ["becuase"] = "because", ["thier"] = "their",
        ["accomodate"] = "accommodate", ["enviroment"] = "environment", ["goverment"] = "government", ["tommorow"] = "tomorrow",
        ["wierd"] = "weird", ["alot"] = "a lot", ["existance"] = "existence", ["occurence"] = "occurrence",
        ["succesful"] = "successful", ["begining"] = "beginning", ["calender"] = "calendar", ["publically"] = "publicly",
    };

    // 文体の言い換え（機械的に置き換えられるものだけ）
    private static readonly Dictionary<string, string> StyleSwaps = new()
    {
        ["である"] = "です", ["であった"] = "でした", ["だった"] = "でした", ["だろう"] = "でしょう", ["であろう"] = "でしょう",
        ["ではない"] = "ではありません", ["です"] = "である", ["でした"] = "であった", ["でしょう"] = "だろう",
    };

    /// <summary>
    /// The two strings are parallel, so the closer at index k pairs with the opener at index k.
    /// SplitSentences also uses the closers to pull a trailing bracket into its sentence.
    /// </summary>
    private const string OpenBrackets = "「『（(【［[〔｛{〈《“";
    private const string CloseBrackets = "」』）)】］]〕｝}〉》”";

    /// <summary>
    /// The alternation is built from the escaped dictionary keys. Each match equals a key, so the
    /// dictionary lookup in Analyze always finds its replacement.
    /// </summary>
    private static readonly Regex RedundantRegex = new(string.Join("|", RedundantExprs.Keys.Select(Regex.Escape)));
    private static readonly Regex KanjiTypoRegex = new(string.Join("|", KanjiTypos.Keys.Select(Regex.Escape)));
    private static readonly Regex WordRegex = new("(?<![A-Za-z])[A-Za-z]+(?![A-Za-z])");
    /// <summary>
    /// Finds a particle repeated twice that neither follows も nor is followed by hiragana. In
    /// "本をを読む" it matches "をを" at 1, and the issue is placed on the second を at 2.
    /// </summary>
    private static readonly Regex DupParticleRegex = new(@"(?<!も)([をがにではの])\1(?!\p{IsHiragana})");
    /// <summary>
    /// Finds the same word twice, ignoring case, with spaces between. The issue covers the spaces
    /// and the second word, so deleting it leaves one copy: "the the" gives start 3 and length 4.
    /// </summary>
    private static readonly Regex DupEnglishRegex = new("(?<![A-Za-z])([A-Za-z]+)( +)(\\1)(?![A-Za-z])", RegexOptions.IgnoreCase);
    private static readonly Regex DoubledPunctRegex = new("([、。，．])\\1+");
    /// <summary>
    /// Finds an ASCII comma or period right after kana or a CJK ideograph that is not followed by a
    /// letter or digit. "です." matches, but the period in "版.NET" does not.
    /// </summary>
    private static readonly Regex AsciiPunctRegex = new(@"(?<=[\p{IsHiragana}\p{IsKatakana}\p{IsCJKUnifiedIdeographs}])[,.](?![0-9A-Za-z])");
    private static readonly Regex WidthRegex = new("[Ａ-Ｚａ-ｚ０-９]+|[\uFF61-\uFF9F]+");
    /// <summary>
    /// Only runs of two or more spaces between visible characters count, so leading and trailing
    /// spaces are never flagged.
    /// </summary>
    private static readonly Regex MultiSpaceRegex = new(@"(?<=\S) {2,}(?=\S)");
    /// <summary>
    /// Anchored to the end of the trimmed sentence, with an optional か, ね or よ. Group 1 is the
    /// ending itself.
    /// </summary>
    private static readonly Regex DesuMasuRegex = new("(です|ます|でした|ました|ません|でしょう|ましょう|ください)[かねよ]?$");
    private static readonly Regex DaDearuRegex = new("(である|であった|だった|だろう|であろう|ではない|だ)[かねよ]?$");

    public static ProofreadReportModel Analyze(WordDocumentModel doc, ProofreadOptions? options = null)
    {
        options ??= new ProofreadOptions();
        var report = new ProofreadReportModel();
        var issues = new List<ProofreadIssueModel>();

        var paragraphs = new List<Scan>();
        for (int b = 0; b < doc.Blocks.Count; b++)
        {
            if (doc.Blocks[b] is WordParagraphModel p)
            {
                // The block index locates the paragraph for fixes. The paragraph number counts
                // paragraph blocks only, starting at 1, so a table between paragraphs shifts one
                // but not the other.
                paragraphs.Add(new Scan(issues, options, b, paragraphs.Count + 1, p.FullText));
            }
        }
        string all = string.Join("\n", paragraphs.Select(s => s.Text));
        // Decided over the whole document before any paragraph is scanned, so once any paragraph
        // uses 、, a full-width comma is flagged in every paragraph.
        bool usesTouten = all.Contains('、'), usesKuten = all.Contains('。');

        // 文体の混在判定用に、です・ます／だ・である の文末を覚えておく
        var desu = new List<(Scan Scan, int Start, string Ending)>();
        var dearu = new List<(Scan Scan, int Start, string Ending)>();

        foreach (var s in paragraphs)
        {
            string text = s.Text;
            report.TotalChars += text.Length;
            report.NonSpaceChars += text.Count(c => !char.IsWhiteSpace(c));
            // Blank paragraphs add to the character totals but not to ParagraphCount.
            if (!string.IsNullOrWhiteSpace(text)) report.ParagraphCount++;

            foreach (var (start, length) in SplitSentences(text))
            {
                report.SentenceCount++;
                if (length > options.LongSentenceLimit)
                {
                    s.Add(ProofreadRuleKind.LongSentence, start, length, string.Empty,
                        $"一文が {length} 文字あります。{options.LongSentenceLimit} 文字以内を目安に分けると読みやすくなります。");
                }
                // Trailing punctuation, closing brackets and spaces are trimmed so the ending
                // regexes can anchor on $. Only the end is trimmed, so start plus a group index is
                // still a position in the paragraph.
                string body = text.Substring(start, length).TrimEnd('。', '！', '？', '!', '?', '.', '」', '』', '）', ')', '】', '"', '”', ' ', '　');
                Match m;
                // です・ます is tested first, so a sentence counts towards at most one style.
                if ((m = DesuMasuRegex.Match(body)).Success) { report.DesuMasuCount++; desu.Add((s, start + m.Groups[1].Index, m.Groups[1].Value)); }
                else if ((m = DaDearuRegex.Match(body)).Success) { report.DaDearuCount++; dearu.Add((s, start + m.Groups[1].Index, m.Groups[1].Value)); }
            }

            foreach (Match m in DupParticleRegex.Matches(text))
                s.Add(ProofreadRuleKind.DuplicateWord, m.Index + 1, 1, string.Empty, $"「{m.Groups[1].Value}」が重複しています。");
            foreach (Match m in DupEnglishRegex.Matches(text))
                s.Add(ProofreadRuleKind.DuplicateWord, m.Groups[2].Index, m.Groups[2].Length + m.Groups[3].Length, string.Empty,
                    $"「{m.Groups[1].Value}」が続けて 2 回書かれています。");

            foreach (Match m in RedundantRegex.Matches(text))
                s.Add(ProofreadRuleKind.RedundantExpr, m.Index, m.Length, RedundantExprs[m.Value], "冗長な表現です。簡潔に言い換えられます。");

            // The stem and れ are replaced by the stem and られ: in "見れる" the match is "見れ" and the
            // suggestion is "見られ".
            foreach (Match m in RaNukiRegex.Matches(text))
                s.Add(ProofreadRuleKind.RaNuki, m.Index, m.Length, m.Groups[1].Value + "られ", "ら抜き言葉です。書き言葉では「られ」を使います。");

            foreach (Match m in KanjiTypoRegex.Matches(text))
                s.Add(ProofreadRuleKind.TypoAndKanji, m.Index, m.Length, KanjiTypos[m.Value], "誤字・誤変換の可能性があります。");

            // A run of repeated marks is replaced by one mark, so "。。。" becomes "。".
            foreach (Match m in DoubledPunctRegex.Matches(text))
                s.Add(ProofreadRuleKind.Punctuation, m.Index, m.Length, m.Groups[1].Value, "句読点が重なっています。");
            foreach (Match m in AsciiPunctRegex.Matches(text))
                s.Add(ProofreadRuleKind.Punctuation, m.Index, 1, m.Value == "," ? "、" : "。", "和文に半角の句読点が使われています。");
            for (int i = 0; i < text.Length; i++)
            {
                // 文書が「、。」を使っているなら「，．」は不統一
                if ((text[i] == '，' && usesTouten) || (text[i] == '．' && usesKuten))
                    s.Add(ProofreadRuleKind.Punctuation, i, 1, text[i] == '，' ? "、" : "。", "句読点の種類が統一されていません。");
            }

            CheckBrackets(s);

            // NFKC normalization gives the suggestion: full-width letters and digits become ASCII,
            // and half-width katakana becomes full-width.
            foreach (Match m in WidthRegex.Matches(text))
            {
                bool fullWidth = m.Value[0] >= 'Ａ';
                s.Add(ProofreadRuleKind.SpacingAndWidth, m.Index, m.Length, m.Value.Normalize(NormalizationForm.FormKC),
                    fullWidth ? "英数字は半角にそろえます。" : "半角カタカナは全角にそろえます。");
            }
            foreach (Match m in MultiSpaceRegex.Matches(text))
                s.Add(ProofreadRuleKind.SpacingAndWidth, m.Index, m.Length, " ", "空白が連続しています。");

            foreach (Match m in WordRegex.Matches(text))
            {
                // The dictionary ignores case, and MatchCase carries the found word's capitals
                // over to the suggestion.
                if (EnglishTypos.TryGetValue(m.Value, out var right))
                    s.Add(ProofreadRuleKind.EnglishTypo, m.Index, m.Length, MatchCase(m.Value, right), $"英単語のつづり誤りの可能性があります（{right}）。");
            }
        }

        // 文体の混在: 少ない方の文体の文末を指摘する（同数ならだ・である側）
        if (desu.Count > 0 && dearu.Count > 0)
        {
            // On a tie the だ・である endings are flagged: three of each flags the three だ・である ones.
            bool desuDominant = desu.Count >= dearu.Count;
            foreach (var (s, start, ending) in desuDominant ? dearu : desu)
            {
                // The suggestion converts the ending to the majority style. Endings with no entry,
                // such as だ or ます, get an empty suggestion.
                s.Add(ProofreadRuleKind.StyleMix, start, ending.Length, StyleSwaps.GetValueOrDefault(ending, string.Empty),
                    desuDominant ? "です・ます調の文書に、だ・である調の文が混じっています。" : "だ・である調の文書に、です・ます調の文が混じっています。");
            }
        }

        // At 500 characters a minute, 1250 non-space characters give 2.5 minutes.
        report.ReadMinutes = report.NonSpaceChars / CharsPerMinute;
        // The ordering is stable, so issues at the same position stay in the order they were
        // found.
        report.Issues = issues.OrderBy(i => i.BlockIndex).ThenBy(i => i.StartIndex).ToList();
        return report;
    }

    /// <summary>自動修正できる指摘をすべて適用し、適用した件数を返す。</summary>
    public static int ApplyAllFixes(WordDocumentModel doc, ProofreadOptions options)
    {
        // lastBlock starts at -1, so no issue is skipped until a fix has been applied in the same
        // block.
        int applied = 0, lastBlock = -1, lastStart = int.MaxValue;
        // 後ろから適用して位置ずれを防ぐ。直前に直した範囲と重なる指摘は飛ばす
        foreach (var issue in Analyze(doc, options).Issues.Where(i => i.CanAutoFix)
                     .OrderByDescending(i => i.BlockIndex).ThenByDescending(i => i.StartIndex))
        {
            // Example in one block: a fix at 10 with length 3 is applied first. One at 8 with
            // length 4 ends at 12, past 10, so it is skipped. One at 5 with length 3 ends at 8 and
            // is applied.
            if (issue.BlockIndex == lastBlock && issue.StartIndex + issue.Length > lastStart) continue;
            // A failed fix leaves lastStart where it was, so a failed issue never blocks an
            // earlier one.
            if (!ApplyFix(doc, issue)) continue;
            applied++;
            lastBlock = issue.BlockIndex;
            lastStart = issue.StartIndex;
        }
        return applied;
    }

    /// <summary>指摘 1 件の該当箇所を修正候補に置き換える。本文が指摘時から変わっていれば何もしない。</summary>
    public static bool ApplyFix(WordDocumentModel doc, ProofreadIssueModel issue)
    {
        if (!issue.CanAutoFix || issue.BlockIndex < 0 || issue.BlockIndex >= doc.Blocks.Count
            || doc.Blocks[issue.BlockIndex] is not WordParagraphModel p)
        {
            return false;
        }
        string text = p.FullText;
        // Rejects issues whose range no longer fits the text or no longer holds the matched
        // string. Edits made after Analyze then turn into a no-op that returns false.
        if (issue.StartIndex < 0 || issue.Length <= 0 || issue.StartIndex + issue.Length > text.Length
            || text.Substring(issue.StartIndex, issue.Length) != issue.MatchedText)
        {
            return false;
        }
        ReplaceInRuns(p, issue.StartIndex, issue.Length, issue.SuggestedText);
        return true;
    }

    /// <summary>段落の [start, start+length) をランをまたいで置き換える。置換文字列は最初のランに入れ、その書式を保つ。</summary>
    private static void ReplaceInRuns(WordParagraphModel p, int start, int length, string replacement)
    {
        // Positions follow FullText's counting: a tab or line-break run is one character, and a
        // text run counts its length.
        int end = start + length, pos = 0;
        WordRunModel? first = null;
        var emptied = new List<WordRunModel>();
        foreach (var run in p.Runs)
        {
            bool special = run.IsTab || run.IsLineBreak;
            int runStart = pos;
            pos += special ? 1 : run.Text.Length;
            int from = Math.Max(start, runStart), to = Math.Min(end, pos);
            // Runs that lie wholly outside the range are left alone.
            if (from >= to) continue;
            // A tab or break inside the range cannot be partly cut, so it is removed whole.
            if (special)
            {
                emptied.Add(run);
                continue;
            }
            // The first text run touched gets the replacement, and later ones just lose their
            // share. Example: runs "ab" and "cd", range [1,3) and replacement "X" give "aX" and
            // "d".
            run.Text = run.Text[..(from - runStart)] + (first == null ? replacement : string.Empty) + run.Text[(to - runStart)..];
            if (first == null) first = run;
            else if (run.Text.Length == 0) emptied.Add(run);
        }
        // Runs are removed after the loop because changing the list while iterating over it would
        // throw.
        p.Runs.RemoveAll(emptied.Contains);
    }

    /// <summary>文に分ける（。！？ と改行、空白の前の . で区切り、直後の閉じ括弧は文に含める）。位置は先頭の空白を除く。</summary>
    private static IEnumerable<(int Start, int Length)> SplitSentences(string text)
    {
        int start = 0;
        for (int i = 0; i <= text.Length; i++)
        {
            bool atEnd = i == text.Length;
            // Sentences end at 。, ！, ？, !, ? or a newline, or at a period followed by whitespace
            // or the end. A period inside "3.5" does not split.
            if (!atEnd && "。！？!?\n".IndexOf(text[i]) < 0 && !(text[i] == '.' && (i + 1 == text.Length || char.IsWhiteSpace(text[i + 1]))))
                continue;
            // Closing brackets right after the end mark stay in the sentence, so "「はい。」" is one
            // sentence.
            int stop = atEnd ? i : i + 1;
            while (stop < text.Length && CloseBrackets.IndexOf(text[stop]) >= 0) stop++;
            while (start < stop && char.IsWhiteSpace(text[start])) start++;
            int trimmedStop = stop;
            while (trimmedStop > start && char.IsWhiteSpace(text[trimmedStop - 1])) trimmedStop--;
            // Blank sentences yield nothing. Example: "Hi. Yo" yields (0,3) for "Hi." and (4,2)
            // for "Yo".
            if (trimmedStop > start) yield return (start, trimmedStop - start);
            if (atEnd) break;
            start = stop;
            // The loop's i++ then resumes right after any closing brackets already taken in.
            i = stop - 1;
        }
    }

    private static void CheckBrackets(Scan s)
    {
        var open = new Stack<int>();
        for (int i = 0; i < s.Text.Length; i++)
        {
            char c = s.Text[i];
            if (OpenBrackets.IndexOf(c) >= 0)
            {
                open.Push(i);
            }
            else if (CloseBrackets.IndexOf(c) is int k and >= 0)
            {
                // A closer pops only when it pairs with the opener on top of the stack. A closer
                // that does not pair is reported and leaves the stack as it is.
                if (open.Count > 0 && OpenBrackets.IndexOf(s.Text[open.Peek()]) == k) open.Pop();
                else s.Add(ProofreadRuleKind.BracketMismatch, i, 1, string.Empty, $"閉じ括弧「{c}」に対応する開き括弧がありません。");
            }
        }
        // Openers still on the stack are unclosed, and they are reported starting from the one
        // nearest the end.
        foreach (int i in open)
            s.Add(ProofreadRuleKind.BracketMismatch, i, 1, string.Empty, $"開き括弧「{s.Text[i]}」が閉じられていません。");
    }

    private static string MatchCase(string original, string right)
    {
        // "TEH" gives "THE" and "Teh" gives "The", while "teh" gives "the" unchanged. A one-letter
        // capital only capitalizes the first letter.
        if (original.Length > 1 && original.All(char.IsUpper)) return right.ToUpperInvariant();
        return char.IsUpper(original[0]) ? char.ToUpperInvariant(right[0]) + right[1..] : right;
    }

    /// <summary>1 段落の走査状態。指摘の追加（無効な規則は除く）を受け持つ。</summary>
    private sealed class Scan(List<ProofreadIssueModel> issues, ProofreadOptions options, int blockIndex, int paragraphNumber, string text)
    {
        public string Text { get; } = text;

        public void Add(ProofreadRuleKind kind, int start, int length, string suggested, string message)
        {
            // Disabled rules are dropped here, so Analyze never has to check the options itself.
            if (options.DisabledRules.Contains(kind)) return;
            var (label, severity) = kind switch
            {
                ProofreadRuleKind.DuplicateWord => ("重複", ProofreadSeverityKind.Error),
                ProofreadRuleKind.RedundantExpr => ("冗長表現", ProofreadSeverityKind.Suggestion),
                ProofreadRuleKind.RaNuki => ("ら抜き言葉", ProofreadSeverityKind.Warning),
                ProofreadRuleKind.TypoAndKanji => ("誤字・誤変換", ProofreadSeverityKind.Error),
                ProofreadRuleKind.StyleMix => ("文体の混在", ProofreadSeverityKind.Warning),
                ProofreadRuleKind.Punctuation => ("句読点", ProofreadSeverityKind.Warning),
                ProofreadRuleKind.BracketMismatch => ("括弧の対応", ProofreadSeverityKind.Error),
                ProofreadRuleKind.SpacingAndWidth => ("空白・全角半角", ProofreadSeverityKind.Suggestion),
                ProofreadRuleKind.LongSentence => ("長い文", ProofreadSeverityKind.Warning),
                _ => ("英単語のつづり", ProofreadSeverityKind.Error),
            };
            // The context runs 12 characters before the match to 12 after at most its first 30
            // characters. Start 50 and length 40 give the slice [38,92), with ellipses where it
            // was cut.
            int from = Math.Max(0, start - 12), to = Math.Min(Text.Length, start + Math.Min(length, 30) + 12);
            issues.Add(new ProofreadIssueModel
            {
                BlockIndex = blockIndex,
                ParagraphNumber = paragraphNumber,
                StartIndex = start,
                Length = length,
                RuleKind = kind,
                Severity = severity,
                MatchedText = Text.Substring(start, length),
                SuggestedText = suggested,
                CategoryLabel = label,
                Message = message,
                ContextSnippet = (from > 0 ? "…" : "") + Text[from..to].Replace('\n', ' ') + (to < Text.Length ? "…" : ""),
            });
        }
    }
}
