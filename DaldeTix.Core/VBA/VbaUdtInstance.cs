/*
 * Stores a value of a user-defined VBA Type as a case-insensitive map from field name to value,
 * seeded from the type declaration with every field null. Clone gives assignment its value
 * semantics by copying the map, and member access reads and writes that map directly.
 */
using System.Collections.Generic;

namespace DaldeTix.Core.VBA
{
    /// <summary>
    /// 用户自定义类型的实例。字段是 Dictionary，名称大小写不敏感。
    /// </summary>
    public sealed class VbaUdtInstance : IVbaObject
    {
        public string TypeName { get; }
        private readonly Dictionary<string, object> _fields = new(System.StringComparer.OrdinalIgnoreCase);

        public VbaUdtInstance(VbaTypeDecl decl)
        {
            TypeName = decl.Name;
            // Declared fields start as null, which reads as Empty; names differing only in case
            // collapse into one entry.
            foreach (var (name, _) in decl.Fields)
                _fields[name] = null; // 默认 Empty -> null
        }

        private VbaUdtInstance(string typeName, Dictionary<string, object> fields)
        {
            TypeName = typeName;
            // The copy is shallow: object values stored in fields are shared between the original
            // and the clone.
            _fields = new Dictionary<string, object>(fields, System.StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>复制（赋值时调用）。</summary>
        public VbaUdtInstance Clone() => new(TypeName, _fields);

        /// <summary>
        /// An unknown field name reads as null instead of throwing, and SetMember adds unknown
        /// names as new fields.
        /// </summary>
        public object GetMember(string name) => _fields.TryGetValue(name, out var v) ? v : null;
        public void SetMember(string name, object value) => _fields[name] = value;

        public object InvokeMethod(string name, List<object> args) => null;
        /// <summary>
        /// Returning itself makes VbaValueHelper.Unwrap stop at the instance.
        /// </summary>
        public object GetDefaultValue() => this;
        public void SetDefaultValue(object value) { }
    }
}
