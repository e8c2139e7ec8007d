/*
 * Emulates three VBA runtime objects (Collection, Scripting.Dictionary and Err) over .NET
 * collections. Each is exposed through IVbaObject, whose GetMember, SetMember and InvokeMethod
 * match names case-insensitively by upper-casing them. VbaCollection keeps items in a list and a
 * case-insensitive map from each key to a zero-based list index; Add and Remove shift those
 * indices so each key keeps pointing at its item, while VBA callers use 1-based positions.
 * VbaDictionary keeps values in a map and keys in a separate list in order of first insertion, so
 * Keys, Items and For Each follow that order. VbaErrObject stores Number, Description and Source,
 * and Raise fills them in before throwing VbaRuntimeException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DaldeTix.Core.VBA
{
    /// <summary>
    /// VBA Collection オブジェクトのエミュレーション
    /// </summary>
    public sealed class VbaCollection : IVbaObject, IEnumerable<object>, System.Collections.IEnumerable
    {
        /// <summary>
        /// Items in VBA order; list index 0 is VBA position 1.
        /// </summary>
        private readonly List<object> _items = new List<object>();
        /// <summary>
        /// Maps each key to a zero-based index into _items and ignores case, so "A" and "a" are the
        /// same key. Every insert and remove must adjust it, or keys would point at the wrong item.
        /// </summary>
        private readonly Dictionary<string, int> _keys = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public int Count => _items.Count;

        /// <summary>
        /// Before and After are 1-based VBA positions, and Before wins if both are given. With
        /// three items, before=1 inserts at index 0 and after=1 inserts at index 1. Out-of-range
        /// values are clamped instead of rejected, so before=10 appends. A null or empty key adds
        /// an unkeyed item.
        /// </summary>
        public void Add(object item, string? key = null, int? before = null, int? after = null)
        {
            // The duplicate check runs before the insert, so a throw leaves the collection
            // unchanged.
            if (!string.IsNullOrEmpty(key) && _keys.ContainsKey(key))
            {
                throw new VbaRuntimeException("This key is already associated with an element of this collection");
            }

            int insertAt = _items.Count;
            if (before.HasValue)
            {
                // Before N makes the new item position N, which is list index N-1. Zero or a
                // negative value clamps to the front.
                insertAt = Math.Clamp(before.Value - 1, 0, _items.Count);
            }
            else if (after.HasValue)
            {
                // After N is list index N, just behind the item at position N.
                insertAt = Math.Clamp(after.Value, 0, _items.Count);
            }

            _items.Insert(insertAt, item);
            // Must run after Insert, because it compares against the new count.
            RebuildKeyIndices(key, insertAt);
        }

        private void RebuildKeyIndices(string? newKey, int insertedIdx)
        {
            // An append lands at Count-1 and leaves every stored index valid, so the shift is
            // skipped. Example: keys {a:0, b:1}, insert at index 1, and b becomes 2 while a stays
            // 0.
            if (insertedIdx < _items.Count - 1)
            {
                // 既存キーの index を +1 シフト
                foreach (string k in _keys.Keys.ToList())
                {
                    // Uses >= because the item that was at insertedIdx has moved up one slot.
                    if (_keys[k] >= insertedIdx)
                    {
                        _keys[k]++;
                    }
                }
            }
            if (!string.IsNullOrEmpty(newKey))
            {
                // The new key is recorded after the shift, so its own index is not bumped.
                _keys[newKey] = insertedIdx;
            }
        }

        /// <summary>
        /// Accepts a key string or a 1-based number; ResolveIndex throws if neither matches.
        /// </summary>
        public object? Item(object? indexOrKey)
        {
            int idx = ResolveIndex(indexOrKey);
            return _items[idx];
        }

        public void Remove(object? indexOrKey)
        {
            int idx = ResolveIndex(indexOrKey);
            _items.RemoveAt(idx);
            // Finds the key stored for the removed slot. An unkeyed item yields a default pair
            // with a null Key. This runs before the shift below, which could give another key that
            // same index.
            string? key = _keys.FirstOrDefault(kv => kv.Value == idx).Key;
            if (key != null) _keys.Remove(key);

            // 他のキーを -1 シフト
            foreach (string k in _keys.Keys.ToList())
            {
                // Keys behind the removed slot move down one. Example: {a:0, b:2}, remove index 1,
                // and b becomes 1.
                if (_keys[k] > idx) _keys[k]--;
            }
        }

        private int ResolveIndex(object? indexOrKey)
        {
            object? raw = VbaValueHelper.Unwrap(indexOrKey);
            // A string that is a known key wins. Any other value, including a string that is not a
            // key, goes through ToInt and must land in 1..Count.
            if (raw is string s && _keys.TryGetValue(s, out int idx)) return idx;
            int n = VbaValueHelper.ToInt(raw);
            if (n >= 1 && n <= _items.Count) return n - 1;
            throw new VbaRuntimeException($"Collection subscript out of range: {raw}");
        }

        public object? GetMember(string name)
        {
            // Count is the only readable property.
            return name.ToUpperInvariant() switch
            {
                "COUNT" => Count,
                _ => throw new VbaRuntimeException($"Unknown Collection member: {name}"),
            };
        }

        public void SetMember(string name, object? value)
            => throw new VbaRuntimeException($"Cannot set Collection.{name}");

        public object? InvokeMethod(string name, List<object?> args)
        {
            switch (name.ToUpperInvariant())
            {
                case "ADD":
                    {
                        // VBA argument order is Item, Key, Before, After, and VbaMissingValue
                        // marks a skipped optional argument. Example: Add x, , 1 sets only
                        // before=1.
                        object? item = args.Count > 0 && args[0] is not VbaMissingValue ? args[0] : null;
                        string? key = args.Count > 1 && args[1] is not VbaMissingValue ? VbaValueHelper.ToStr(args[1]) : null;
                        int? before = args.Count > 2 && args[2] is not VbaMissingValue ? VbaValueHelper.ToInt(args[2]) : null;
                        int? after = args.Count > 3 && args[3] is not VbaMissingValue ? VbaValueHelper.ToInt(args[3]) : null;
                        Add(item, key, before, after);
                        return null;
                    }
                case "REMOVE":
                    // Remove with no argument does nothing.
                    if (args.Count > 0) Remove(args[0]);
                    return null;
                case "ITEM":
                    return args.Count > 0 ? Item(args[0]) : null;
                case "CLEAR":
                    // Items and keys are cleared together, so no key is left pointing into an
                    // empty list.
                    _items.Clear();
                    _keys.Clear();
                    return null;
                default:
                    throw new VbaRuntimeException($"Unknown Collection method: {name}");
            }
        }

        /// <summary>
        /// The default value is the collection object itself.
        /// </summary>
        public object? GetDefaultValue() => this;
        public void SetDefaultValue(object? value) { }

        public IEnumerator<object> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>
    /// VBA Scripting.Dictionary のエミュレーション
    /// </summary>
    public sealed class VbaDictionary : IVbaObject, IEnumerable<object>, System.Collections.IEnumerable
    {
        // 挿入順序を保持するリスト
        private readonly List<object> _order = new List<object>();
        /// <summary>
        /// Starts with default equality, so string keys are case-sensitive until CompareMode is
        /// set. The field is not readonly because SetMember replaces the map.
        /// </summary>
        private Dictionary<object, object?> _map = new Dictionary<object, object?>();
        /// <summary>
        /// Holds the value as given. Only 1 selects case-insensitive string keys; any other value
        /// selects ordinal comparison.
        /// </summary>
        private int _compareMode;

        public int Count => _map.Count;

        public object? GetMember(string name)
        {
            switch (name.ToUpperInvariant())
            {
                case "COUNT": return _map.Count;
                case "COMPAREMODE": return _compareMode;
                // Keys and Items read as properties go through the method path, so each read
                // builds a new array.
                case "KEYS": return InvokeMethod("Keys", new List<object?>());
                case "ITEMS": return InvokeMethod("Items", new List<object?>());
                default: throw new VbaRuntimeException($"Unknown Dictionary member: {name}");
            }
        }

        public void SetMember(string name, object? value)
        {
            if (name.Equals("CompareMode", StringComparison.OrdinalIgnoreCase))
            {
                // Copies every entry into a new map built with the new comparer. _order is left as
                // it is.
                _compareMode = VbaValueHelper.ToInt(value);
                // 再構築
                Dictionary<object, object?> newMap = new Dictionary<object, object?>(new KeyObjComparer(_compareMode == 1 ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal));
                foreach (KeyValuePair<object, object?> kv in _map)
                {
                    newMap[kv.Key] = kv.Value;
                }
                _map = newMap;
            }
            else
            {
                throw new VbaRuntimeException($"Cannot set Dictionary.{name}");
            }
        }

        public object? InvokeMethod(string name, List<object?> args)
        {
            switch (name.ToUpperInvariant())
            {
                case "ADD":
                    {
                        // A missing key argument becomes an empty string. NormalizeKey unwraps the
                        // value and maps null to an empty string.
                        object key = NormalizeKey(args.Count > 0 ? args[0] : string.Empty)!;
                        object? item = args.Count > 1 ? args[1] : null;
                        // Rejects a duplicate before any change is made, so _map and _order stay
                        // in step.
                        if (_map.ContainsKey(key))
                        {
                            throw new VbaRuntimeException("This key is already associated with an element of this dictionary");
                        }
                        _map[key] = item;
                        _order.Add(key);
                        return null;
                    }
                case "EXISTS":
                    {
                        object key = NormalizeKey(args.Count > 0 ? args[0] : string.Empty)!;
                        return _map.ContainsKey(key);
                    }
                case "ITEM":
                    {
                        object key = NormalizeKey(args.Count > 0 ? args[0] : string.Empty)!;
                        // An unknown key returns null and is not added.
                        return _map.TryGetValue(key, out object? val) ? val : null;
                    }
                case "REMOVE":
                    {
                        object key = NormalizeKey(args.Count > 0 ? args[0] : string.Empty)!;
                        // _order is only touched when the map really held the key. RemoveAll uses
                        // the map's comparer, so matching follows CompareMode.
                        if (_map.Remove(key)) _order.RemoveAll(k => _map.Comparer.Equals(k, key));
                        return null;
                    }
                case "REMOVEALL":
                    _map.Clear();
                    _order.Clear();
                    return null;
                case "KEYS":
                    // Builds a new one-dimensional VbaArray from the key order, so later changes
                    // to the dictionary do not show in it.
                    return VbaArray.From1D(_order.Cast<object>().ToList());
                case "ITEMS":
                    // Looks up each key in insertion order, so Items lines up with Keys by
                    // position.
                    return VbaArray.From1D(_order.Select(k => _map[k]).ToList());
                default:
                    throw new VbaRuntimeException($"Unknown Dictionary method: {name}");
            }
        }

        /// <summary>
        /// The assignment path inserts or overwrites. A new key is appended to _order; an existing
        /// key keeps its place.
        /// </summary>
        public void SetItem(object rawKey, object? val)
        {
            object key = NormalizeKey(rawKey)!;
            if (!_map.ContainsKey(key)) _order.Add(key);
            _map[key] = val;
        }

        /// <summary>
        /// Null, and anything that unwraps to null, becomes an empty string, so such a key and ""
        /// are the same entry.
        /// </summary>
        private static object? NormalizeKey(object? key)
        {
            return VbaValueHelper.Unwrap(key) ?? string.Empty;
        }

        public object? GetDefaultValue() => this;
        public void SetDefaultValue(object? value) { }

        /// <summary>
        /// For Each over the dictionary yields keys in insertion order, not values.
        /// </summary>
        public IEnumerator<object> GetEnumerator() => _order.Cast<object>().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _order.GetEnumerator();

        /// <summary>
        /// Compares strings with the chosen StringComparer and everything else with object.Equals,
        /// and hashes the same way, so equality and hash codes agree. With OrdinalIgnoreCase, "Key"
        /// and "KEY" hit one entry, while int 1 and "1" stay distinct.
        /// </summary>
        private sealed class KeyObjComparer : IEqualityComparer<object>
        {
            private readonly StringComparer _strCmp;
            public KeyObjComparer(StringComparer strCmp) => _strCmp = strCmp;
            public new bool Equals(object? x, object? y)
            {
                if (x is string sx && y is string sy) return _strCmp.Equals(sx, sy);
                return object.Equals(x, y);
            }
            public int GetHashCode(object obj)
            {
                if (obj is string s) return _strCmp.GetHashCode(s);
                return obj.GetHashCode();
            }
        }
    }

    /// <summary>
    /// VBA Err オブジェクトのエミュレーション
    /// </summary>
    public sealed class VbaErrObject : IVbaObject
    {
        public int Number { get; set; }
        public string Description { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;

        public void Clear()
        {
            Number = 0;
            Description = string.Empty;
            Source = string.Empty;
        }

        /// <summary>
        /// Number 0 becomes 5. The source and description get defaults, so Raise 0 gives Number 5
        /// and Description "Run-time error '5'". The fields are set before the throw so an error
        /// handler can read them.
        /// </summary>
        public void Raise(int number, string? source = null, string? description = null)
        {
            Number = number == 0 ? 5 : number;
            Source = source ?? "DaldeTix VBA";
            Description = description ?? $"Run-time error '{Number}'";
            throw new VbaRuntimeException(Description);
        }

        public object? GetMember(string name)
        {
            // Unknown member names read as null instead of throwing.
            return name.ToUpperInvariant() switch
            {
                "NUMBER" => Number,
                "DESCRIPTION" => Description,
                "SOURCE" => Source,
                _ => null,
            };
        }

        public void SetMember(string name, object? value)
        {
            // Unknown names are ignored without error.
            switch (name.ToUpperInvariant())
            {
                case "NUMBER": Number = VbaValueHelper.ToInt(value); break;
                case "DESCRIPTION": Description = VbaValueHelper.ToStr(value); break;
                case "SOURCE": Source = VbaValueHelper.ToStr(value); break;
            }
        }

        public object? InvokeMethod(string name, List<object?> args)
        {
            switch (name.ToUpperInvariant())
            {
                case "CLEAR":
                    Clear();
                    return null;
                case "RAISE":
                    {
                        // Without arguments the error number defaults to 5. Source and description
                        // may be skipped with VbaMissingValue.
                        int num = args.Count > 0 ? VbaValueHelper.ToInt(args[0]) : 5;
                        string? src = args.Count > 1 && args[1] is not VbaMissingValue ? VbaValueHelper.ToStr(args[1]) : null;
                        string? desc = args.Count > 2 && args[2] is not VbaMissingValue ? VbaValueHelper.ToStr(args[2]) : null;
                        Raise(num, src, desc);
                        return null;
                    }
            }
            // Unknown method names return null without error.
            return null;
        }

        /// <summary>
        /// The default value is Number, so a bare Err reads as the error number.
        /// </summary>
        public object? GetDefaultValue() => Number;
        public void SetDefaultValue(object? value) => Number = VbaValueHelper.ToInt(value);
    }
}
