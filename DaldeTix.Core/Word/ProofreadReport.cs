/*
 * Collects the document statistics and issue list of one proofreading pass. Severity totals are
 * recounted from Issues on each read, and the dominant writing style is derived from the two style
 * counters.
 */
using System.Collections.Generic;
using System.Linq;

namespace DaldeTix.Core.Word;

public sealed class ProofreadReportModel
{
    public int TotalChars { get; set; }

    public int NonSpaceChars { get; set; }

    public int ParagraphCount { get; set; }

    public int SentenceCount { get; set; }

    public int DesuMasuCount { get; set; }

    public int DaDearuCount { get; set; }

    public double ReadMinutes { get; set; }

    public List<ProofreadIssueModel> Issues { get; set; } = [];

    public int ErrorCount => Issues.Count(i => i.Severity == ProofreadSeverityKind.Error);

    public int WarningCount => Issues.Count(i => i.Severity == ProofreadSeverityKind.Warning);

    public int SuggestionCount => Issues.Count(i => i.Severity == ProofreadSeverityKind.Suggestion);

    public string DominantStyleLabel
    {
        get
        {
            var d = DesuMasuCount;
            var c = DaDearuCount;
            // A document counts as mixed only when both styles appear at least twice. For example,
            // 3 and 2 gives the mixed label with both counts, while 1 and 5 gives the plain style.
            if (d >= 2 && c >= 2)
                return $"混在 (敬体:{DesuMasuCount} / 常体:{DaDearuCount})";
            if (d == 0 && c == 0)
                return "未判定";
            // Ties go to the polite style: 1 and 1, for example, gives the desu/masu label.
            return d >= c ? "です・ます調（敬体）" : "だ・である調（常体）";
        }
    }
}
