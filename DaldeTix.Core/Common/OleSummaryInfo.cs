/*
 * Holds title, subject and author strings, each defaulting to empty.
 */
namespace DaldeTix.Core.Common
{
    public sealed class OleSummaryInfo
    {
        public string Title { get; set; } = string.Empty;
        public string Subject { get; set; } = string.Empty;
        public string Author { get; set; } = string.Empty;
    }
}
