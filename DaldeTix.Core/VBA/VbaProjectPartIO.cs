/*
 * Moves a package's VBA project part to and from the model. Read keeps the raw bytes together with
 * the modules that VbaProjectBinaryCodec extracts from them. Write prefers those raw bytes and
 * builds a new binary from the modules only when there are none.
 */
using DocumentFormat.OpenXml.Packaging;
using DaldeTix.Core.Models;

namespace DaldeTix.Core.VBA;

/// <summary>OpenXml パッケージの VBA プロジェクト パート（vbaProject.bin）の読み書き（.docm / .pptm / .xlsm 共通）</summary>
internal static class VbaProjectPartIO
{
    /// <summary>パートの生バイトとモジュール。パートが無ければ (null, 空)</summary>
    public static (byte[]? Raw, List<VbaModuleModel> Modules) Read(VbaProjectPart? part)
    {
        if (part == null) return (null, new());
        // The whole part is copied into memory because the codec works on a byte array.
        using var stream = part.GetStream();
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        var raw = ms.ToArray();
        return (raw, VbaProjectBinaryCodec.ExtractModules(raw));
    }

    /// <summary>VBA パートを加える。読み込んだ生バイトを優先、無ければモジュールから組み立てる（どちらも無ければ加えない）</summary>
    public static void Write(OpenXmlPartContainer host, byte[]? raw, List<VbaModuleModel> modules)
    {
        var bytes = raw is { Length: > 0 } ? raw : (modules.Count > 0 ? VbaProjectBinaryCodec.BuildProjectBinary(modules) : null);
        if (bytes is not { Length: > 0 }) return;
        using var ms = new MemoryStream(bytes);
        host.AddNewPart<VbaProjectPart>().FeedData(ms);
    }
}
