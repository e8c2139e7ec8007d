/*
 * Holds one lexed token: its kind, its processed text, its 1-based source line and whether it was
 * the first token on its line.
 */
namespace DaldeTix.Core.VBA
{
    /// <summary>词法单元</summary>
    public sealed class VbaToken
    {
        public VbaTokenKind Kind { get; }
        public string Value { get; }
        public int Line { get; }
        public bool AtLineStart { get; }

        public VbaToken(VbaTokenKind kind, string value, int line = 1, bool atLineStart = false)
        {
            Kind = kind;
            Value = value;
            Line = line;
            AtLineStart = atLineStart;
        }

        public override string ToString() => $"{Kind}('{Value}')@L{Line}";
    }
}
