/*
 * Implements a VBA array of any rank with per-dimension lower and upper bounds, keeping every
 * element in one flat object array in which the last subscript varies fastest. GetValue and
 * SetValue turn VB-style subscripts into a flat offset through ComputeFlatIndex, which also checks
 * the rank and each bound. Resize rebuilds the storage for ReDim and, when asked to preserve,
 * copies the region where the old and new bounds overlap. Within the object model the array
 * rejects every member call, returns itself as its default value, and enumerates its flat storage
 * in order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DaldeTix.Core.VBA
{
    /// <summary>
    /// VBA 动态数组（多维，变长下边界）。
    /// </summary>
    public sealed class VbaArray : IVbaObject, IEnumerable<object>
    {
        /// <summary>
        /// One dimension's inclusive subscript range, for example Lower 1 and Upper 5 for five
        /// elements.
        /// </summary>
        public readonly struct DimBound
        {
            public int Lower { get; }
            public int Upper { get; }
            /// <summary>
            /// Clamped at zero so that an inverted range such as (1, 0) counts as an empty
            /// dimension rather than a negative size.
            /// </summary>
            public int Length => Math.Max(0, Upper - Lower + 1);
            public DimBound(int lower, int upper) { Lower = lower; Upper = upper; }
        }

        /// <summary>
        /// One entry per dimension, first dimension first; an empty array means the array has not
        /// been dimensioned.
        /// </summary>
        private DimBound[] _bounds;
        /// <summary>
        /// Flat storage whose length is the product of all dimension lengths; elements never
        /// assigned read back as null.
        /// </summary>
        private object[] _data;

        /// <summary>空数组（未初始化, 如 LBound/UBound 访问未初始化数组时报错）。</summary>
        public VbaArray()
        {
            _bounds = Array.Empty<DimBound>();
            _data = Array.Empty<object>();
        }

        /// <summary>指定维度创建。</summary>
        public VbaArray(params DimBound[] bounds)
        {
            // The bounds array is kept as passed rather than copied.
            _bounds = bounds;
            int size = 1;
            // Any empty dimension makes the product, and so the storage, zero elements.
            foreach (var b in bounds) size *= Math.Max(0, b.Length);
            _data = new object[size];
        }

        /// <summary>从 .NET 数组包装。</summary>
        public static VbaArray From1D(IReadOnlyList<object> items, int lowerBound = 0)
        {
            // Maps the list onto lowerBound..lowerBound+Count-1, so three items with lowerBound 1
            // give bounds 1..3; an empty list gives an empty dimension such as 1..0.
            var arr = new VbaArray(new DimBound(lowerBound, lowerBound + items.Count - 1));
            for (int i = 0; i < items.Count; i++) arr._data[i] = items[i];
            return arr;
        }

        public int GetLBound(int dim = 1)
        {
            // Dimensions are numbered from 1 as in VBA, so a rank-0 array throws for every dim.
            if (dim < 1 || dim > _bounds.Length) throw new VbaRuntimeException("Subscript out of range");
            return _bounds[dim - 1].Lower;
        }

        public int GetUBound(int dim = 1)
        {
            if (dim < 1 || dim > _bounds.Length) throw new VbaRuntimeException("Subscript out of range");
            return _bounds[dim - 1].Upper;
        }

        public int Rank => _bounds.Length;

        /// <summary>判断数组是否已初始化（是 Dim(n) 而不是 Dim arr()）。</summary>
        public bool IsAllocated => _bounds.Length > 0;

        /// <summary>
        /// 计算线性下标。按 VB 顺序：第一个下标变化最慢。
        /// </summary>
        private int ComputeFlatIndex(IReadOnlyList<int> indices)
        {
            // Every dimension must be subscripted; partial subscripts are rejected rather than
            // treated as a slice.
            if (indices.Count != _bounds.Length)
                throw new VbaRuntimeException($"Wrong number of dimensions (expected {_bounds.Length}, got {indices.Count})");

            int flat = 0;
            int multiplier = 1;
            // Walks from the last dimension, which has stride 1, and grows the stride by each
            // dimension's length; for bounds (1..2, 0..2) and subscripts (2, 1) this gives 1*1 +
            // (2-1)*3 = 4.
            for (int d = _bounds.Length - 1; d >= 0; d--)
            {
                int idx = indices[d];
                if (idx < _bounds[d].Lower || idx > _bounds[d].Upper)
                    throw new VbaRuntimeException($"Subscript out of range: {idx}");

                flat += (idx - _bounds[d].Lower) * multiplier;
                multiplier *= _bounds[d].Length;
            }
            return flat;
        }

        /// <summary>
        /// Both accessors share ComputeFlatIndex, so a wrong subscript count or an out-of-range
        /// subscript throws before the storage is touched.
        /// </summary>
        public object GetValue(params int[] indices) => _data[ComputeFlatIndex(indices)];
        public void SetValue(object val, params int[] indices) => _data[ComputeFlatIndex(indices)] = val;

        /// <summary>ReDim 调整维度（有 Preserve 则保留数据）。</summary>
        public void Resize(DimBound[] newBounds, bool preserve)
        {
            // The old bounds and data are held here because the fields are replaced before any
            // copying happens.
            var oldBounds = _bounds;
            var oldData = _data;
            _bounds = newBounds;
            int size = 1;
            foreach (var b in newBounds) size *= Math.Max(0, b.Length);
            _data = new object[size];

            // Without Preserve, when the rank changes, or when there was no old data, the new
            // storage is left with every element null.
            if (!preserve || oldBounds.Length != newBounds.Length || oldData.Length == 0) return;

            // 1D 或 2D 下做简单复制
            if (newBounds.Length == 1)
            {
                // Only subscripts in both old and new ranges are copied; with old 0..4 and new
                // 2..9 the loop runs i = 2..4 and moves old slot i into new slot i-2.
                int lo = Math.Max(oldBounds[0].Lower, newBounds[0].Lower);
                int hi = Math.Min(oldBounds[0].Upper, newBounds[0].Upper);
                for (int i = lo; i <= hi; i++)
                    _data[i - newBounds[0].Lower] = oldData[i - oldBounds[0].Lower];
            }
            else if (newBounds.Length == 2)
            {
                // When either overlap is empty, lo exceeds hi and the nested loops copy nothing.
                int lo0 = Math.Max(oldBounds[0].Lower, newBounds[0].Lower);
                int hi0 = Math.Min(oldBounds[0].Upper, newBounds[0].Upper);
                int lo1 = Math.Max(oldBounds[1].Lower, newBounds[1].Lower);
                int hi1 = Math.Min(oldBounds[1].Upper, newBounds[1].Upper);
                for (int i = lo0; i <= hi0; i++)
                    for (int j = lo1; j <= hi1; j++)
                    {
                        // Row-major offset in the old layout; the write goes through SetValue,
                        // which now resolves the subscripts against the new bounds.
                        int oldIdx = (i - oldBounds[0].Lower) * oldBounds[1].Length + (j - oldBounds[1].Lower);
                        SetValue(oldData[oldIdx], i, j);
                    }
            }
            else
            {
                // Ranks above two use an odometer over the overlap box.
                int rank = newBounds.Length;
                var lo = new int[rank];
                var hi = new int[rank];
                for (int d = 0; d < rank; d++)
                {
                    lo[d] = Math.Max(oldBounds[d].Lower, newBounds[d].Lower);
                    hi[d] = Math.Min(oldBounds[d].Upper, newBounds[d].Upper);
                    // One empty overlap in any dimension means no element is shared, so nothing is
                    // copied.
                    if (lo[d] > hi[d]) return;
                }
                var idx = (int[])lo.Clone();
                while (true)
                {
                    int oldIdx = 0;
                    for (int d = 0; d < rank; d++)
                        oldIdx = oldIdx * oldBounds[d].Length + (idx[d] - oldBounds[d].Lower);
                    SetValue(oldData[oldIdx], idx);
                    int k = rank - 1;
                    // Steps the last subscript first and carries into earlier dimensions,
                    // resetting each overflowed subscript to its low end; k falling below zero
                    // means every combination has been visited.
                    while (k >= 0 && ++idx[k] > hi[k]) { idx[k] = lo[k]; k--; }
                    if (k < 0) break;
                }
            }
        }

        // ===== IVbaObject =====
        public object GetMember(string name) => throw new VbaRuntimeException($"Member '{name}' not supported on Array");
        public void SetMember(string name, object value) => throw new VbaRuntimeException($"Member '{name}' not supported on Array");
        public object InvokeMethod(string name, List<object> args) => throw new VbaRuntimeException($"Method '{name}' not supported on Array");
        /// <summary>
        /// Returning the array itself makes VbaValueHelper.Unwrap stop here, so arrays pass through
        /// value conversion unchanged.
        /// </summary>
        public object GetDefaultValue() => this;
        public void SetDefaultValue(object value) => throw new VbaRuntimeException("Cannot assign directly to array");

        /// <summary>
        /// Yields elements in flat row-major order, including nulls for unassigned slots.
        /// </summary>
        public IEnumerator<object> GetEnumerator() => ((IEnumerable<object>)_data).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _data.GetEnumerator();
    }
}
