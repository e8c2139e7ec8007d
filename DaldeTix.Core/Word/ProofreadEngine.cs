/*
 * Holds the data for proofreading: one record per issue found, with location, rule, severity,
 * suggested fix and message, plus options that switch off rules and set the long-sentence limit.
 */
using System.Collections.Generic;
using DaldeTix.Core.Models;

namespace DaldeTix.Core.Word;

public sealed class ProofreadIssueModel
{
    public int BlockIndex { get; set; }

    public int ParagraphNumber { get; set; }

    public int StartIndex { get; set; }

    public int Length { get; set; }

    public ProofreadRuleKind RuleKind { get; set; }

    public ProofreadSeverityKind Severity { get; set; }

    public string MatchedText { get; set; } = string.Empty;

    public string SuggestedText { get; set; } = string.Empty;

    public string CategoryLabel { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public string ContextSnippet { get; set; } = string.Empty;

    /// <summary>
    /// DuplicateWord issues can be fixed automatically even without suggested text. Every other
    /// rule needs a non-empty SuggestedText.
    /// </summary>
    public bool CanAutoFix => !string.IsNullOrEmpty(SuggestedText) || RuleKind == ProofreadRuleKind.DuplicateWord;
}

public sealed class ProofreadOptions
{
    /// <summary>
    /// Empty by default, so every rule is enabled.
    /// </summary>
    public HashSet<ProofreadRuleKind> DisabledRules { get; set; } = [];

    public int LongSentenceLimit { get; set; } = 100;
}
