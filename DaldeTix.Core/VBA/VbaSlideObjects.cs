/*
 * Exposes a slide's shapes to script code through name-based get, set and invoke calls, with names
 * matched regardless of case. VbaSlideShapes reads and grows the SlideModel's Shapes list and
 * hands out VbaSlideShape wrappers that share the same slide and shape models, so every change
 * lands directly on those models. Unrecognised names return null or are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DaldeTix.Core.PowerPoint;
using DaldeTix.Core.Models;

namespace DaldeTix.Core.VBA
{
    public sealed class VbaSlideShapes : IVbaObject, IEnumerable<VbaSlideShape>
    {
        /// <summary>
        /// The slide whose Shapes list every member reads or changes; wrappers created here hold
        /// the same slide.
        /// </summary>
        private readonly SlideModel _slide;

        public VbaSlideShapes(SlideModel slide)
        {
            _slide = slide;
        }

        public object? GetMember(string name)
        {
            if (name.Equals("Count", StringComparison.OrdinalIgnoreCase))
                return _slide.Shapes.Count;
            return null;
        }

        public void SetMember(string name, object? value)
        {
        }

        public object? InvokeMethod(string name, List<object?> args)
        {
            var upper = name.ToUpperInvariant();
            switch (upper)
            {
                case "ITEM":
                    // Item is 1-based, so Item(1) maps to index 0; no argument, or an index
                    // outside 1..Count, falls through to return null.
                    if (args.Count > 0)
                    {
                        int idx = VbaValueHelper.ToInt(args[0]) - 1;
                        if (idx >= 0 && idx < _slide.Shapes.Count)
                            return new VbaSlideShape(_slide, _slide.Shapes[idx]);
                    }
                    break;
                case "ADDSHAPE":
                {
                    // The first argument is not read; arguments 1 to 4 give Left, Top, Width and
                    // Height, else 100, 100, 200, 100, so AddShape(1, 50, 60) yields a 200 by 100
                    // rectangle at 50, 60.
                    var sh = new SlideShapeModel
                    {
                        ShapeKind = DaldeTix.Core.Models.ShapeKind.Rectangle,
                        Left = args.Count > 1 ? VbaValueHelper.ToDouble(args[1]) : 100,
                        Top = args.Count > 2 ? VbaValueHelper.ToDouble(args[2]) : 100,
                        Width = args.Count > 3 ? VbaValueHelper.ToDouble(args[3]) : 200,
                        Height = args.Count > 4 ? VbaValueHelper.ToDouble(args[4]) : 100
                    };
                    _slide.Shapes.Add(sh);
                    return new VbaSlideShape(_slide, sh);
                }
                case "ADDTEXTBOX":
                {
                    // Same argument layout as AddShape, but the defaults give a 300 by 60 box with
                    // transparent fill and black text.
                    var sh = new SlideShapeModel
                    {
                        ShapeKind = DaldeTix.Core.Models.ShapeKind.TextBox,
                        Left = args.Count > 1 ? VbaValueHelper.ToDouble(args[1]) : 100,
                        Top = args.Count > 2 ? VbaValueHelper.ToDouble(args[2]) : 100,
                        Width = args.Count > 3 ? VbaValueHelper.ToDouble(args[3]) : 300,
                        Height = args.Count > 4 ? VbaValueHelper.ToDouble(args[4]) : 60,
                        FillColorHex = "Transparent",
                        TextColorHex = "000000"
                    };
                    _slide.Shapes.Add(sh);
                    return new VbaSlideShape(_slide, sh);
                }
            }
            return null;
        }

        /// <summary>
        /// The collection has no scalar default, so it yields itself.
        /// </summary>
        public object? GetDefaultValue() => this;
        public void SetDefaultValue(object? value) { }

        public IEnumerator<VbaSlideShape> GetEnumerator()
        {
            // Builds a fresh wrapper for each shape on every enumeration.
            return _slide.Shapes.Select(s => new VbaSlideShape(_slide, s)).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class VbaSlideShape : IVbaObject
    {
        private readonly SlideModel _slide;
        private readonly SlideShapeModel _shape;

        public VbaSlideShape(SlideModel slide, SlideShapeModel shape)
        {
            _slide = slide;
            _shape = shape;
        }

        public object? GetMember(string name)
        {
            switch (name.ToUpperInvariant())
            {
                // TextFrame is read as the plain text string; only Text is accepted when setting.
                case "TEXT":
                case "TEXTFRAME":
                    return _shape.Text;
                case "LEFT": return _shape.Left;
                case "TOP": return _shape.Top;
                case "WIDTH": return _shape.Width;
                case "HEIGHT": return _shape.Height;
                case "ROTATION": return _shape.RotationDeg;
                case "FILLCOLOR":
                    return _shape.FillColorHex;
            }
            return null;
        }

        public void SetMember(string name, object? value)
        {
            switch (name.ToUpperInvariant())
            {
                case "TEXT": _shape.Text = VbaValueHelper.ToStr(value); break;
                case "LEFT": _shape.Left = VbaValueHelper.ToDouble(value); break;
                case "TOP": _shape.Top = VbaValueHelper.ToDouble(value); break;
                case "WIDTH": _shape.Width = VbaValueHelper.ToDouble(value); break;
                case "HEIGHT": _shape.Height = VbaValueHelper.ToDouble(value); break;
                case "ROTATION": _shape.RotationDeg = VbaValueHelper.ToDouble(value); break;
                // TrimStart drops every leading '#', so '#FF0000' is stored and read back as
                // 'FF0000'.
                case "FILLCOLOR": _shape.FillColorHex = VbaValueHelper.ToStr(value).TrimStart('#'); break;
                default: break;
            }
        }

        public object? InvokeMethod(string name, List<object?> args)
        {
            if (name.Equals("Delete", StringComparison.OrdinalIgnoreCase))
            {
                // The wrapper keeps its shape model after removal, so later sets change a shape no
                // longer on the slide.
                _slide.Shapes.Remove(_shape);
            }
            return null;
        }

        /// <summary>
        /// The default value is the shape's text, read and written like Text.
        /// </summary>
        public object? GetDefaultValue() => _shape.Text;
        public void SetDefaultValue(object? value) => _shape.Text = VbaValueHelper.ToStr(value);
    }
}
