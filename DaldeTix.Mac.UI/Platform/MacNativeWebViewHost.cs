/*
 * Embeds a WebKit WKWebView in an Avalonia control, and runs a loopback HTTP server that serves
 * add-in files with a shim script. The host builds two Objective-C classes at runtime, a
 * script-message handler and a navigation delegate, whose methods are managed callbacks. Each
 * object stores a GCHandle to its host in a _hostPtr ivar, so callbacks can find the managed
 * object and raise its events on the UI thread. ConfigureShim must run before the native control
 * is created, because the shim is added only during creation.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace DaldeTix.Mac.UI.Platform;

/// <summary>
/// Avalonia NativeControlHost hosting WKWebView via raw Objective-C runtime bindings.
/// WebKit delegate callbacks are mapped to managed function pointers.
/// </summary>
public sealed class MacNativeWebViewHost : NativeControlHost
{
    private const string ObjCLib = "/usr/lib/libobjc.A.dylib";
    private const string DlLib = "/usr/lib/libSystem.B.dylib";

    [DllImport(DlLib)] private static extern nint dlopen(string path, int mode);
    [DllImport(ObjCLib)] private static extern nint objc_getClass(string name);
    [DllImport(ObjCLib)] private static extern nint sel_registerName(string name);
    [DllImport(ObjCLib)] private static extern nint objc_allocateClassPair(nint superclass, string name, nuint extraBytes);
    [DllImport(ObjCLib)] private static extern void objc_registerClassPair(nint cls);
    [DllImport(ObjCLib)] private static extern bool class_addIvar(nint cls, string name, nuint size, byte alignment, string types);
    [DllImport(ObjCLib)] private static extern bool class_addMethod(nint cls, nint sel, nint imp, string types);
    [DllImport(ObjCLib)] private static extern nint object_getInstanceVariable(nint obj, string name, out nint value);
    [DllImport(ObjCLib)] private static extern nint object_setInstanceVariable(nint obj, string name, nint value);

    /// <summary>
    /// Every MsgSend overload binds the same objc_msgSend entry point with a different parameter
    /// list; the overload used must match the arguments the selector expects, since objc_msgSend
    /// checks none of them.
    /// </summary>
    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    private static extern nint MsgSend0(nint r, nint s);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    private static extern nint MsgSend1(nint r, nint s, nint a1);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    private static extern nint MsgSend2(nint r, nint s, nint a1, nint a2);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    private static extern nint MsgSendInitScript(nint r, nint s, nint source, nint injectionTime, bool forMainFrameOnly);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    private static extern nint MsgSendInitWebView(nint r, nint s, CGRect frame, nint config);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    private static extern nint MsgSendBytes(nint r, nint s, byte[] bytes, nuint len, nuint enc);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    private static extern void MsgSendVoid(nint r, nint s);

    /// <summary>
    /// Four consecutive doubles, matching the struct that initWithFrame:configuration: takes by
    /// value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CGRect { public double X, Y, Width, Height; }

    /// <summary>
    /// The receiver and selector come first, then the method's object arguments.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ScriptMessageCallback(nint self, nint cmd, nint userContentController, nint message);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NavFinishCallback(nint self, nint cmd, nint webView, nint navigation);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NavFailCallback(nint self, nint cmd, nint webView, nint navigation, nint error);

    /// <summary>
    /// Shared by all hosts: the classes are registered once per process, because a class name
    /// cannot be allocated again after registration.
    /// </summary>
    private static bool _classesRegistered = false;
    private static nint _msgHandlerCls = 0;
    private static nint _navDelegateCls = 0;

    /// <summary>
    /// Static fields keep the delegates reachable, so the garbage collector cannot reclaim them
    /// while their function pointers are installed as method implementations.
    /// </summary>
    private static ScriptMessageCallback? _msgDelegate;
    private static NavFinishCallback? _navFinishDelegate;
    private static NavFailCallback? _navFailDelegate;

    private nint _wkWebView;
    private nint _msgHandlerObj;
    private nint _navDelegateObj;
    /// <summary>
    /// Keeps this host alive; its pointer form is stored in both native objects and is freed in
    /// DestroyNativeControlCore.
    /// </summary>
    private GCHandle _selfHandle;
    private string _shimScript = string.Empty;

    public event EventHandler<string>? WebMessageReceived;
    public event EventHandler<bool>? NavigationCompleted;
    public bool IsNativeAvailable { get; private set; }

    /// <summary>
    /// A null argument becomes empty, which skips shim injection; only controls created after this
    /// call see the new script.
    /// </summary>
    public void ConfigureShim(string shimScript) => _shimScript = shimScript ?? string.Empty;

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        // On other platforms IsNativeAvailable stays false, so Navigate, Reload and
        // ExecuteScriptAsync do nothing.
        if (!OperatingSystem.IsMacOS()) return base.CreateNativeControlCore(parent);

        try
        {
            EnsureObjcInitialized();

            var configCls = objc_getClass("WKWebViewConfiguration");
            var config = MsgSend0(MsgSend0(configCls, sel_registerName("alloc")), sel_registerName("init"));
            nint ucc = MsgSend0(config, sel_registerName("userContentController"));

            // The shim becomes a WKUserScript on the configuration's content controller;
            // forMainFrameOnly is false, so it applies to subframes as well.
            if (!string.IsNullOrEmpty(_shimScript))
            {
                var shimNsStr = CreateNSString(_shimScript);
                var userScriptCls = objc_getClass("WKUserScript");
                var shimUserScript = MsgSendInitScript(MsgSend0(userScriptCls, sel_registerName("alloc")), sel_registerName("initWithSource:injectionTime:forMainFrameOnly:"), shimNsStr, 0, false);
                MsgSend1(ucc, sel_registerName("addUserScript:"), shimUserScript);
                // Both objects came from alloc/init here, so this code owns them and balances that
                // with release once they are handed over.
                ReleaseObj(shimUserScript);
                ReleaseObj(shimNsStr);
            }

            // ResolveHost turns this pointer back into the host when WebKit calls either delegate
            // object.
            _selfHandle = GCHandle.Alloc(this);
            IntPtr selfPtr = GCHandle.ToIntPtr(_selfHandle);

            _msgHandlerObj = MsgSend0(MsgSend0(_msgHandlerCls, sel_registerName("alloc")), sel_registerName("init"));
            object_setInstanceVariable(_msgHandlerObj, "_hostPtr", selfPtr);
            // Pages reach this handler through
            // window.webkit.messageHandlers.jalratiaBridge.postMessage, which lands in
            // OnObjcScriptMessage.
            var jsHandlerNameNs = CreateNSString("jalratiaBridge");
            MsgSend2(ucc, sel_registerName("addScriptMessageHandler:name:"), _msgHandlerObj, jsHandlerNameNs);
            ReleaseObj(jsHandlerNameNs);

            _navDelegateObj = MsgSend0(MsgSend0(_navDelegateCls, sel_registerName("alloc")), sel_registerName("init"));
            object_setInstanceVariable(_navDelegateObj, "_hostPtr", selfPtr);

            var frame = new CGRect { X = 0, Y = 0, Width = 340, Height = 520 };
            var wkWebViewCls = objc_getClass("WKWebView");
            var wkWebViewAlloc = MsgSend0(wkWebViewCls, sel_registerName("alloc"));
            // The configuration, including the shim and the message handler, must be complete
            // before this call, because it is passed in at initialization.
            _wkWebView = MsgSendInitWebView(wkWebViewAlloc, sel_registerName("initWithFrame:configuration:"), frame, config);

            MsgSend1(_wkWebView, sel_registerName("setNavigationDelegate:"), _navDelegateObj);
            ReleaseObj(config);

            // IsNativeAvailable gates the public methods and is true only when a web view object
            // was created.
            IsNativeAvailable = _wkWebView != 0;
            return new PlatformHandle(_wkWebView, "NSView");
        }
        catch
        {
            // Any failure in the runtime calls falls back to the base handle and leaves the public
            // methods disabled.
            IsNativeAvailable = false;
            return base.CreateNativeControlCore(parent);
        }
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        // Only a host that created a web view tears it down here; one that fell back to the base
        // handle is destroyed by the base class.
        if (OperatingSystem.IsMacOS() && _wkWebView != 0)
        {
            try
            {
                // Detaching the navigation delegate first keeps WebKit from calling the delegate
                // object after it is released below.
                MsgSend1(_wkWebView, sel_registerName("setNavigationDelegate:"), 0);
                ReleaseObj(_wkWebView);
                ReleaseObj(_msgHandlerObj);
                ReleaseObj(_navDelegateObj);
            }
            catch { }
            // Zeroing the pointer makes later public calls return early; IsAllocated prevents
            // freeing the handle twice.
            _wkWebView = 0;
            if (_selfHandle.IsAllocated) _selfHandle.Free();
        }
        else
        {
            base.DestroyNativeControlCore(control);
        }
    }

    public void Navigate(string url)
    {
        if (!IsNativeAvailable || _wkWebView == 0 || string.IsNullOrWhiteSpace(url)) return;
        nint urlNs = 0, nsUrl = 0, req = 0;
        try
        {
            urlNs = CreateNSString(url);
            nsUrl = MsgSend1(objc_getClass("NSURL"), sel_registerName("URLWithString:"), urlNs);
            // URLWithString: returns nil for a string it cannot parse, and the load is then
            // skipped without notice.
            if (nsUrl == 0) return;
            req = MsgSend1(objc_getClass("NSURLRequest"), sel_registerName("requestWithURL:"), nsUrl);
            MsgSend1(_wkWebView, sel_registerName("loadRequest:"), req);
        }
        finally
        {
            // Only the NSString created here is released; the URL and request come from class
            // factory methods, whose results this code does not own.
            ReleaseObj(urlNs);
        }
    }

    public void Reload()
    {
        if (IsNativeAvailable && _wkWebView != 0)
            MsgSend0(_wkWebView, sel_registerName("reload"));
    }

    /// <summary>
    /// The completion handler is nil, so the returned task completes at once and carries neither
    /// the script's result nor its errors.
    /// </summary>
    public Task ExecuteScriptAsync(string script)
    {
        if (!IsNativeAvailable || _wkWebView == 0 || string.IsNullOrWhiteSpace(script)) return Task.CompletedTask;
        var nsScript = CreateNSString(script);
        try
        {
            MsgSend2(_wkWebView, sel_registerName("evaluateJavaScript:completionHandler:"), nsScript, 0);
        }
        finally
        {
            ReleaseObj(nsScript);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Ivars and methods can only be added between objc_allocateClassPair and
    /// objc_registerClassPair, so each class is fully built before it is registered.
    /// </summary>
    private static void EnsureObjcInitialized()
    {
        if (_classesRegistered) return;
        // Loading WebKit makes WKWebView and its related classes resolvable through objc_getClass.
        dlopen("/System/Library/Frameworks/WebKit.framework/WebKit", 2);

        nint superCls = objc_getClass("NSObject");

        _msgHandlerCls = objc_allocateClassPair(superCls, "JalraTiaScriptMessageHandler", 0);
        // A pointer-sized ivar of type ^v, a void pointer; the alignment argument is a base-2
        // logarithm, so 3 means 8-byte alignment.
        class_addIvar(_msgHandlerCls, "_hostPtr", (nuint)IntPtr.Size, 3, "^v");

        _msgDelegate = OnObjcScriptMessage;
        // v@:@@ means a void return with self, the selector and two object arguments, matching
        // ScriptMessageCallback.
        class_addMethod(_msgHandlerCls, sel_registerName("userContentController:didReceiveScriptMessage:"), Marshal.GetFunctionPointerForDelegate(_msgDelegate), "v@:@@");
        objc_registerClassPair(_msgHandlerCls);

        _navDelegateCls = objc_allocateClassPair(superCls, "JalraTiaNavDelegate", 0);
        class_addIvar(_navDelegateCls, "_hostPtr", (nuint)IntPtr.Size, 3, "^v");

        _navFinishDelegate = OnObjcNavFinished;
        _navFailDelegate = OnObjcNavFailed;
        class_addMethod(_navDelegateCls, sel_registerName("webView:didFinishNavigation:"), Marshal.GetFunctionPointerForDelegate(_navFinishDelegate), "v@:@@");
        // v@:@@@ adds a third object argument for the error.
        class_addMethod(_navDelegateCls, sel_registerName("webView:didFailNavigation:withError:"), Marshal.GetFunctionPointerForDelegate(_navFailDelegate), "v@:@@@");
        objc_registerClassPair(_navDelegateCls);

        _classesRegistered = true;
    }

    /// <summary>
    /// Returns null when the _hostPtr ivar was never set.
    /// </summary>
    private static MacNativeWebViewHost? ResolveHost(nint self)
    {
        object_getInstanceVariable(self, "_hostPtr", out nint ptr);
        if (ptr == 0) return null;
        return GCHandle.FromIntPtr(ptr).Target as MacNativeWebViewHost;
    }

    /// <summary>
    /// The body is converted to text on the calling thread, before posting; only the event is
    /// raised on the Avalonia UI thread.
    /// </summary>
    private static void OnObjcScriptMessage(nint self, nint cmd, nint ucc, nint message)
    {
        var host = ResolveHost(self);
        if (host == null || message == 0) return;
        nint bodyNs = MsgSend0(message, sel_registerName("body"));
        string json = NsObjectToJsonString(bodyNs);
        Dispatcher.UIThread.Post(() => host.WebMessageReceived?.Invoke(host, json));
    }

    /// <summary>
    /// NavigationCompleted carries true when a navigation finishes and false when it fails.
    /// </summary>
    private static void OnObjcNavFinished(nint self, nint cmd, nint wv, nint nav)
    {
        var host = ResolveHost(self);
        if (host != null)
            Dispatcher.UIThread.Post(() => host.NavigationCompleted?.Invoke(host, true));
    }

    private static void OnObjcNavFailed(nint self, nint cmd, nint wv, nint nav, nint err)
    {
        var host = ResolveHost(self);
        if (host != null)
            Dispatcher.UIThread.Post(() => host.NavigationCompleted?.Invoke(host, false));
    }

    /// <summary>
    /// A nil body gives {}, an NSString is returned as its raw characters, and any other object
    /// goes through NSJSONSerialization. For example, postMessage('ping') yields ping without
    /// quotes, while postMessage({a:1}) yields {"a":1}.
    /// </summary>
    private static string NsObjectToJsonString(nint body)
    {
        if (body == 0) return "{}";
        // isKindOfClass: returns a BOOL, which fills only the low byte of the return value, so the
        // upper bits are masked off.
        bool isString = (MsgSend1(body, sel_registerName("isKindOfClass:"), objc_getClass("NSString")) & 0xFF) != 0;
        nint utf8 = isString ? MsgSend0(body, sel_registerName("UTF8String")) : 0;
        if (utf8 != 0) return Marshal.PtrToStringUTF8(utf8) ?? "{}";
        const nint NSUTF8StringEncoding = 4;
        // A value that NSJSONSerialization rejects, such as a bare number at top level, yields {}.
        if ((MsgSend1(objc_getClass("NSJSONSerialization"), sel_registerName("isValidJSONObject:"), body) & 0xFF) == 0) return "{}";
        var jsonData = MsgSend2(objc_getClass("NSJSONSerialization"), sel_registerName("dataWithJSONObject:options:error:"), body, 0);
        if (jsonData == 0) return "{}";
        var strObj = MsgSend2(MsgSend0(objc_getClass("NSString"), sel_registerName("alloc")), sel_registerName("initWithData:encoding:"), jsonData, NSUTF8StringEncoding);
        // The text is copied into a managed string before the NSString that holds it is released.
        string result = Marshal.PtrToStringUTF8(MsgSend0(strObj, sel_registerName("UTF8String"))) ?? "{}";
        ReleaseObj(strObj);
        return result;
    }

    /// <summary>
    /// The length is passed explicitly, so embedded null characters are kept; null text becomes
    /// empty. The caller owns the result and must release it.
    /// </summary>
    private static nint CreateNSString(string text)
    {
        nint cls = objc_getClass("NSString");
        nint alloc = MsgSend0(cls, sel_registerName("alloc"));
        var bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
        return MsgSendBytes(alloc, sel_registerName("initWithBytes:length:encoding:"), bytes, (nuint)bytes.Length, 4);
    }

    /// <summary>
    /// The zero check lets callers pass handles that were never created.
    /// </summary>
    private static void ReleaseObj(nint obj)
    {
        if (obj != 0) MsgSendVoid(obj, sel_registerName("release"));
    }
}

/// <summary>
/// Local HTTP static server that serves the add-in files over localhost and substitutes the office.js shim.
/// </summary>
public sealed class LocalAddinHttpServer : IDisposable
{
    private readonly HttpListener _listener;
    private readonly string _rootDir;
    private readonly string _shimJs;
    public int Port { get; }
    /// <summary>
    /// Cleared by Dispose, so the loop stops once its pending wait ends.
    /// </summary>
    private bool _running = true;

    /// <summary>
    /// Listening starts and the accept loop runs in the background before the constructor returns.
    /// </summary>
    public LocalAddinHttpServer(string rootDir, string shimJs)
    {
        _rootDir = rootDir;
        _shimJs = shimJs;
        Port = FindFreeTcpPort();
        _listener = new HttpListener();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(ListenLoopAsync);
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free loopback port, which is then reused for
    /// HttpListener once this listener is disposed.
    /// </summary>
    private static int FindFreeTcpPort()
    {
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    /// <summary>
    /// Requests are served one at a time, because ServeRequest runs synchronously. A failed request
    /// gets status 500, or an abort if even that fails, and the loop continues; a failure in
    /// GetContextAsync, as after Stop, ends the loop.
    /// </summary>
    private async Task ListenLoopAsync()
    {
        while (_running && _listener.IsListening)
        {
            try
            {
                var ctx = await _listener.GetContextAsync();
                try { ServeRequest(ctx); }
                catch
                {
                    try { ctx.Response.StatusCode = 500; ctx.Response.Close(); }
                    catch { try { ctx.Response.Abort(); } catch { } }
                }
            }
            catch { break; }
        }
    }

    private void ServeRequest(HttpListenerContext ctx)
    {
        string path = ctx.Request.Url?.AbsolutePath ?? "/";
        path = path.TrimStart('/');
        if (string.IsNullOrEmpty(path)) path = "index.html";

        if (path.Equals("__office_shim.js", StringComparison.OrdinalIgnoreCase))
        {
            WriteBytes(ctx.Response, Encoding.UTF8.GetBytes(_shimJs), "application/javascript; charset=utf-8");
            return;
        }

        // The path is normalized, so segments such as .. are resolved before the prefix
        // comparison; for example /css/site.css becomes rootDir/css/site.css.
        string full = Path.GetFullPath(Path.Combine(_rootDir, path.Replace('/', Path.DirectorySeparatorChar)));
        string rootFull = Path.GetFullPath(_rootDir);
        // Paths that resolve outside the root, or that name no file, get an empty 404.
        if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
        {
            ctx.Response.StatusCode = 404;
            ctx.Response.Close();
            return;
        }

        string ext = Path.GetExtension(full).ToLowerInvariant();
        // Both hosted office.js URLs are replaced case-insensitively with the shim path, so pages
        // load the shim instead.
        if (ext == ".html" || ext == ".htm")
        {
            string html = File.ReadAllText(full, Encoding.UTF8);
            html = html.Replace("https://appsforoffice.microsoft.com/lib/1/hosted/office.js", "/__office_shim.js", StringComparison.OrdinalIgnoreCase)
                       .Replace("https://appsforoffice.microsoft.com/lib/1.1/hosted/office.js", "/__office_shim.js", StringComparison.OrdinalIgnoreCase);
            WriteBytes(ctx.Response, Encoding.UTF8.GetBytes(html), "text/html; charset=utf-8");
            return;
        }

        string mime = ext switch
        {
            ".js" or ".mjs" => "application/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".json" => "application/json; charset=utf-8",
            ".png" => "image/png",
            ".svg" => "image/svg+xml",
            _ => "application/octet-stream"
        };
        WriteBytes(ctx.Response, File.ReadAllBytes(full), mime);
    }

    private static void WriteBytes(HttpListenerResponse resp, byte[] data, string mime)
    {
        resp.ContentType = mime;
        // The content length is set before any body bytes are written, as HttpListenerResponse
        // requires.
        resp.ContentLength64 = data.Length;
        resp.OutputStream.Write(data, 0, data.Length);
        resp.Close();
    }

    public void Dispose()
    {
        _running = false;
        // Stopping the listener makes the pending GetContextAsync fail, which ends the loop.
        try { _listener.Stop(); _listener.Close(); } catch { }
    }
}
