using DaldeTix.Core.Models;

namespace DaldeTix.Core.Word;

public enum ProofreadRuleKind { DuplicateWord, RedundantExpr, RaNuki, TypoAndKanji, StyleMix, Punctuation, BracketMismatch, SpacingAndWidth, LongSentence, EnglishTypo }
public enum ProofreadFilterKind { All, ErrorsAndWarnings, SuggestionsOnly }
public enum ProofreadSeverityKind { Error, Warning, Suggestion }
