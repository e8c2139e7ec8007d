/*
 * Converts runtime values to double, int, bool and string in VBA style, first collapsing objects
 * through their default-value chain with Unwrap, and converts colors between BGR-packed integers,
 * hex RGB strings and a small set of color index values. Null, DBNull and VbaMissingValue become
 * 0, false or an empty string in these conversions.
 */
using System;
using System.Globalization;

namespace DaldeTix.Core.VBA
{
    /// <summary>
    /// 值类型转换辅助。认 IVbaObject.GetDefaultValue() 形成 VB 式自动取默认值链。
    /// </summary>
    public static class VbaValueHelper
    {
        /// <summary>强制转换为 double；字符串可解析；自动取对象默认值。</summary>
        public static double ToDouble(object val)
        {
            val = Unwrap(val);
            if (val is null || val is DBNull || val is VbaMissingValue) return 0.0;
            if (val is double d) return d;
            if (val is float f) return f;
            if (val is int i) return i;
            if (val is long l) return l;
            if (val is decimal dm) return (double)dm;
            // VBA True is -1, so True converts to -1.0.
            if (val is bool b) return b ? -1.0 : 0.0;
            if (val is DateTime dt) return dt.ToOADate();
            // 字符串 / 其他
            if (double.TryParse(val.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                return parsed;
            if (double.TryParse(val.ToString(), NumberStyles.Any, CultureInfo.CurrentCulture, out var parsed2))
                return parsed2;
            return 0.0;
        }

        public static int ToInt(object val)
        {
            // Truncates toward zero after the double conversion, so 2.9 gives 2 and -2.9 gives -2.
            return (int)Math.Truncate(ToDouble(val));
        }

        public static bool ToBool(object val)
        {
            val = Unwrap(val);
            if (val is null || val is DBNull || val is VbaMissingValue) return false;
            if (val is bool b) return b;
            if (val is int i) return i != 0;
            if (val is long l) return l != 0;
            // A double counts as true only when its magnitude exceeds 1e-15, so tiny rounding
            // residue reads as false.
            if (val is double d) return Math.Abs(d) > 1e-15;
            if (val is string s)
            {
                if (string.IsNullOrEmpty(s)) return false;
                // "True" and "False" in any case parse directly; numeric text is true when
                // nonzero; any other non-empty text is true.
                if (bool.TryParse(s, out var ub)) return ub;
                if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var dv)) return dv != 0;
                return true;
            }
            // Types not listed above, such as float, decimal or DateTime, are reported as true.
            return true;
        }

        public static string ToStr(object val)
        {
            val = Unwrap(val);
            if (val is null || val is DBNull || val is VbaMissingValue) return string.Empty;
            if (val is DateTime dt)
            {
                // Midnight dates print without a time part, for example 2020/01/05 rather than
                // 2020/01/05 00:00:00.
                if (dt.TimeOfDay == TimeSpan.Zero)
                    return dt.ToString("yyyy/MM/dd");
                return dt.ToString("yyyy/MM/dd HH:mm:ss");
            }
            if (val is double d)
            {
                // Whole numbers below 1e15 print without a decimal part, so 3.0 gives "3" while
                // 2.5 gives "2.5".
                if (Math.Abs(d - Math.Round(d)) < 1e-12 && Math.Abs(d) < 1e15)
                    return ((long)Math.Round(d)).ToString(CultureInfo.InvariantCulture);
                return d.ToString(CultureInfo.InvariantCulture);
            }
            return val.ToString() ?? string.Empty;
        }

        /// <summary>若是 IVbaObject，则反复解包取默认值。</summary>
        public static object Unwrap(object val)
        {
            while (val is IVbaObject obj)
            {
                var dflt = obj.GetDefaultValue();
                // Reference comparison stops objects that return themselves, such as arrays and
                // UDT instances, which would otherwise loop forever.
                if (dflt == val) break; // 防止自己指向自己
                val = dflt;
            }
            return val;
        }

        // ===== 颜色转换 =====

        /// <summary>BGR 值转 RGB 十六进制（Excel 用 BGR 打包的 int 表示颜色）。</summary>
        public static string ColorRefToHex(int colorRef)
        {
            // The low byte holds red, so 255 (0x0000FF) gives "FF0000".
            int r = colorRef & 0xFF;
            int g = (colorRef >> 8) & 0xFF;
            int b = (colorRef >> 16) & 0xFF;
            return $"{r:X2}{g:X2}{b:X2}";
        }

        public static int HexToColorRef(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return 0;
            var cleaned = hex.TrimStart('#');
            // An 8-digit value drops its first two digits, leaving the last six as RRGGBB.
            if (cleaned.Length == 8) cleaned = cleaned[2..];
            if (cleaned.Length != 6) return 0;
            // A pair that fails to parse becomes 0 for that channel only, so "#FF00ZZ" gives 255.
            if (!int.TryParse(cleaned[..2], NumberStyles.HexNumber, null, out var r)) r = 0;
            if (!int.TryParse(cleaned[2..4], NumberStyles.HexNumber, null, out var g)) g = 0;
            if (!int.TryParse(cleaned[4..6], NumberStyles.HexNumber, null, out var b)) b = 0;
            return r | (g << 8) | (b << 16);
        }

        /// <summary>VBA 颜色索引（1~56）转 RGB 十六进制。</summary>
        public static string ColorIndexToHex(int index) => index switch
        {
            1 => "000000",  // 黑
            2 => "FFFFFF",  // 白
            3 => "FF0000",  // 红
            4 => "00FF00",  // 绿
            5 => "0000FF",  // 蓝
            6 => "FFFF00",  // 黄
            7 => "FF00FF",  // 品红
            8 => "00FFFF",  // 青
            15 => "C0C0C0", // 银色
            16 => "808080", // 灰
            _ => string.Empty
        };
    }
}
