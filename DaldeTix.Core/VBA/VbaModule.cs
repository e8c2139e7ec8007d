/*
 * Describes one VBA code module: its name, its kind and its source text.
 */
namespace DaldeTix.Core.VBA
{
    public enum VbaModuleKind { Standard, Class, Document, UserForm }

    public sealed class VbaModuleModel
    {
        public string Name { get; set; } = "Module1";
        public VbaModuleKind Kind { get; set; }
        public string Code { get; set; } = string.Empty;
    }
}
