/*
 * Proofreading rule, filter and severity kinds. Both FullWidth rule names share the value of
 * SpacingAndWidth, and Error and Suggestion alias the two narrower filters.
 */
using DaldeTix.Core.Models;

namespace DaldeTix.Core.Word;

public enum ProofreadRuleKind { DuplicateWord, RedundantExpr, RaNuki, TypoAndKanji, StyleMix, Punctuation, BracketMismatch, SpacingAndWidth, LongSentence, EnglishTypo, FullWidthContinuous = SpacingAndWidth, FullWidthAscii = SpacingAndWidth }
public enum ProofreadFilterKind { All, ErrorsAndWarnings, SuggestionsOnly, Error = ErrorsAndWarnings, Suggestion = SuggestionsOnly }
public enum ProofreadSeverityKind { Error, Warning, Suggestion }
