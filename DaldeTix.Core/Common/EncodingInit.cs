using System.Text;

namespace DaldeTix.Core.Common;

/// <summary>
/// .NET Core では Shift-JIS / CP932 エンコーディングの使用前に
/// CodePagesEncodingProvider の登録が必要。
/// このクラスは静的コンストラクタで自動初期化する。
/// </summary>
public static class EncodingInit
{
    static bool _initialized;

    static EncodingInit()
    {
        Initialize();
    }

    /// <summary>
    /// CodePagesEncodingProvider を登録する（一度だけ実行）。
    /// 静的コンストラクタから自動的に呼ばれる。
    /// </summary>
    public static void Initialize()
    {
        if (_initialized)
            return;
        // GetEncoding can resolve code pages 932, 1252 and 51932 only after this provider is
        // registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        _initialized = true;
    }

    /// <summary>
    /// Shift-JIS (CP932) エンコーディングを取得する。
    /// </summary>
    public static Encoding GetCp932()
    {
        Initialize();
        return Encoding.GetEncoding(932);
    }

    /// <summary>
    /// Western European (Windows-1252) エンコーディングを取得する。
    /// </summary>
    public static Encoding GetCp1252()
    {
        Initialize();
        return Encoding.GetEncoding(1252);
    }

    /// <summary>
    /// EUC-JP エンコーディングを取得する。
    /// </summary>
    public static Encoding GetEucJp()
    {
        Initialize();
        return Encoding.GetEncoding(51932);
    }

    /// <summary>
    /// 指定した code page でエンコーディングを取得する。
    /// 不正な値の場合は CP932 にフォールバックする。
    /// </summary>
    public static Encoding GetCodePage(int codePage)
    {
        Initialize();
        // Zero and negative values skip the lookup and map straight to CP932.
        if (codePage <= 0)
            return GetCp932();
        try
        {
            return Encoding.GetEncoding(codePage);
        }
        catch
        {
            return GetCp932();
        }
    }

    /// <summary>
    /// BOM を検出して UTF-8 / UTF-16 / CP932 を判定する。
    /// BOM がない場合は UTF-8 として検査し、不正なら CP932 と仮定する。
    /// </summary>
    public static string DecodeAuto(byte[] data)
    {
        // Null and empty input both yield an empty string.
        if (data == null || data.Length == 0)
            return string.Empty;
        Initialize();

        // UTF-8 BOM
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
            return Encoding.UTF8.GetString(data, 3, data.Length - 3);

        // UTF-16 LE BOM
        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
            return Encoding.Unicode.GetString(data, 2, data.Length - 2);

        // BOM なし: まず UTF-8 として正当性を検査し、失敗すれば CP932 と仮定する。
        try
        {
            // Strict decoding throws on any invalid sequence, and that is what selects CP932. Pure
            // ASCII, and CP932 bytes that happen to form valid UTF-8, are returned as UTF-8.
            return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(data);
        }
        catch
        {
            return GetCp932().GetString(data);
        }
    }
}
