/*
 * Puts HTML and plain text on the macOS general pasteboard by calling the Objective-C runtime
 * directly, and reads plain text back the same way. Each public method tries the native path
 * first. It falls back to the Avalonia clipboard of the owner's top level when the code is not
 * running on macOS or the native path reports failure. Every NSString made through alloc and init
 * is owned by this code and is released in a finally block. Writes clear the pasteboard first, so
 * the new HTML and plain entries replace whatever was there before.
 */
using System.Runtime.InteropServices;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;

namespace DaldeTix.Mac.UI.Platform;

/// <summary>
/// Writes both <c>public.html</c> and <c>public.utf8-plain-text</c> on macOS.
/// </summary>
public static class MacClipboardHelper
{
    /// <summary>
    /// Every extern below binds into the Objective-C runtime; the several objc_msgSend entries
    /// differ only in C# signature, each shaped to the arguments and return of the selectors sent
    /// through it.
    /// </summary>
    private const string ObjCLib = "/usr/lib/libobjc.A.dylib";
    [DllImport(ObjCLib, EntryPoint = "objc_getClass")]
    private static extern IntPtr objc_getClass(string name);

    [DllImport(ObjCLib, EntryPoint = "sel_registerName")]
    private static extern IntPtr sel_registerName(string name);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    private static extern IntPtr SendIntPtr(IntPtr receiver, IntPtr selector);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    private static extern IntPtr SendIntPtr_IntPtr(IntPtr receiver, IntPtr selector, IntPtr arg1);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    private static extern IntPtr SendIntPtr_IntPtr_IntPtr(IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    private static extern IntPtr SendIntPtr_Bytes_Len_Enc(IntPtr receiver, IntPtr selector, byte[] bytes, nuint length, nuint encoding);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    private static extern IntPtr SendIntPtr_UTF8(IntPtr receiver, IntPtr selector);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    private static extern void SendVoid(IntPtr receiver, IntPtr selector);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    private static extern nint SendNInt(nint receiver, nint selector);

    /// <summary>
    /// Builds an NSString with alloc followed by initWithBytes:length:encoding: from the UTF-8
    /// bytes of the text, treating null as empty; the caller owns the result and must send it
    /// release.
    /// </summary>
    private static IntPtr CreateNSString(string text)
    {
        var nsStringCls = objc_getClass("NSString");
        var alloc = sel_registerName("alloc");
        var initBytesLengthEnc = sel_registerName("initWithBytes:length:encoding:");
        var raw = SendIntPtr(nsStringCls, alloc);

        var utf8 = Encoding.UTF8.GetBytes(text ?? string.Empty);
        const nuint enc = 4;
        return SendIntPtr_Bytes_Len_Enc(raw, initBytesLengthEnc, utf8, (nuint)utf8.Length, enc);
    }

    /// <summary>
    /// @return true if the NSPasteboard ObjC bridge ran (even if writes fail, caller should not duplicate with another API).
    /// </summary>
    public static bool TrySetMacHtmlAndPlain(string html, string plain)
    {
        // Returning false off macOS lets the async wrappers fall back to the Avalonia clipboard.
        if (!OperatingSystem.IsMacOS())
            return false;

        var htmlType = IntPtr.Zero;
        var plainType = IntPtr.Zero;
        var htmlNs = IntPtr.Zero;
        var plainNs = IntPtr.Zero;

        try
        {
            var nsPb = objc_getClass("NSPasteboard");
            var gen = sel_registerName("generalPasteboard");
            var pb = SendIntPtr(nsPb, gen);
            if (pb == IntPtr.Zero)
                return false;

            // Clearing removes every prior entry, so types left over from an earlier copy cannot
            // sit beside the new data.
            SendNInt(pb, sel_registerName("clearContents"));

            var setForType = sel_registerName("setString:forType:");

            // A null or empty html skips the HTML entry and leaves only plain text;
            // SetPlainTextAsync relies on this by passing an empty string.
            if (!string.IsNullOrEmpty(html))
            {
                htmlType = CreateNSString("public.html");
                htmlNs = CreateNSString(html);
                SendIntPtr_IntPtr_IntPtr(pb, setForType, htmlNs, htmlType);
            }

            plainType = CreateNSString("public.utf8-plain-text");
            plainNs = CreateNSString(plain ?? string.Empty);
            SendIntPtr_IntPtr_IntPtr(pb, setForType, plainNs, plainType);
            // The results of setString:forType: are not checked, so true means only that the sends
            // ran without throwing.
            return true;
        }
        catch
        {
            // Any exception from the native calls yields false, so the caller falls back to the
            // Avalonia clipboard.
            return false;
        }
        finally
        {
            // Each handle stays zero until its string is created, so only strings that exist are
            // released, even when an exception interrupts the writes.
            var release = sel_registerName("release");
            if (htmlType != IntPtr.Zero)
                SendVoid(htmlType, release);
            if (plainType != IntPtr.Zero)
                SendVoid(plainType, release);
            if (htmlNs != IntPtr.Zero)
                SendVoid(htmlNs, release);
            if (plainNs != IntPtr.Zero)
                SendVoid(plainNs, release);
        }
    }

    public static async Task SetHtmlAndPlainAsync(Visual owner, string html, string plain)
    {
        // On the fallback path only the plain text reaches the Avalonia clipboard and the HTML is
        // dropped; with no top level or clipboard this completes without writing.
        if (TrySetMacHtmlAndPlain(html, plain))
            return;

        var top = TopLevel.GetTopLevel(owner);
        await (top?.Clipboard?.SetTextAsync(plain ?? string.Empty) ?? Task.CompletedTask);
    }

    public static async Task SetPlainTextAsync(Visual owner, string text)
    {
        if (TrySetMacHtmlAndPlain(string.Empty, text))
            return;
        var top = TopLevel.GetTopLevel(owner);
        await (top?.Clipboard?.SetTextAsync(text ?? string.Empty) ?? Task.CompletedTask);
    }

    public static async Task<string> GetPlainTextAsync(Visual owner)
    {
        if (OperatingSystem.IsMacOS())
        {
            // Null means the native read failed and triggers the fallback; an empty string,
            // meaning no plain text on the pasteboard, is returned without falling back.
            var m = TryGetMacPlain();
            if (m is not null)
                return m;
        }

        var top = TopLevel.GetTopLevel(owner);
        var c = top?.Clipboard;
        if (c is null)
            return string.Empty;
        return await c.GetTextAsync() ?? string.Empty;
    }

    private static string? TryGetMacPlain()
    {
        var strPtr = IntPtr.Zero;
        try
        {
            var pb = SendIntPtr(objc_getClass("NSPasteboard"), sel_registerName("generalPasteboard"));
            if (pb == IntPtr.Zero)
                return null;

            strPtr = CreateNSString("public.utf8-plain-text");
            // The returned string is not released here because it was not obtained through alloc,
            // so this code does not own it.
            var o = SendIntPtr_IntPtr(pb, sel_registerName("stringForType:"), strPtr);
            if (o == IntPtr.Zero)
                return string.Empty;

            var u = SendIntPtr_UTF8(o, sel_registerName("UTF8String"));
            // The UTF8String buffer is copied into a managed string before returning.
            return u == IntPtr.Zero ? string.Empty : Marshal.PtrToStringUTF8(u);
        }
        catch
        {
            return null;
        }
        finally
        {
            if (strPtr != IntPtr.Zero)
                SendVoid(strPtr, sel_registerName("release"));
        }
    }
}
