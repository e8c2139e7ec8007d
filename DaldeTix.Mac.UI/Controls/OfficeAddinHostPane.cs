/*
 * Hosts an Office web add-in inside a web view pane and lets it talk to the host document.
 * LoadAddinAsync picks a URL from the entry and an optional command, injects a JavaScript shim
 * that imitates parts of Office.js, and navigates. The shim posts JSON RPC messages,
 * OnWebMessageReceived passes them to the attached IOfficeAddinBridge, and the result is sent back
 * into the page by script. AttachBridge should come before LoadAddinAsync, because messages are
 * dropped while no bridge is set. A function name from a CallFunction command waits until
 * navigation completes, and a local HTTP server can stand in for a localhost dev server that is
 * not running.
 */
using System.Text.Json;

using Avalonia.Controls;
using Avalonia.Interactivity;
using DaldeTix.Core.Addins;
using DaldeTix.Mac.UI.Platform;

namespace DaldeTix.Mac.UI.Controls;

public partial class OfficeAddinHostPane : UserControl
{
    /// <summary>
    /// Null until AttachBridge is called; while null, every web message is ignored and the shim
    /// reports the Unknown host kind.
    /// </summary>
    private IOfficeAddinBridge? _bridge;
    private OfficeAddinEntry? _currentEntry;
    /// <summary>
    /// Set by each LoadAddinAsync call and cleared by the next successful navigation, so the
    /// function runs at most once per load.
    /// </summary>
    private string? _pendingFunctionCall;
    /// <summary>
    /// At most one server is kept; ResolveTargetUrl disposes the old one before starting another,
    /// and it is also disposed when the pane leaves the visual tree.
    /// </summary>
    private LocalAddinHttpServer? _localServer;
    /// <summary>
    /// LoadAddinAsync runs many times, and this flag keeps the web view handlers from being
    /// subscribed more than once, which would run each message and action twice.
    /// </summary>
    private bool _hooksAttached;

    public event EventHandler? CloseRequested;

    public OfficeAddinHostPane()
    {
        InitializeComponent();

        // The local server holds a listening port, so it is released as soon as the pane is
        // removed rather than waiting for collection.
        DetachedFromVisualTree += (_, _) => DisposeLocalServer();
    }

    public void AttachBridge(IOfficeAddinBridge bridge)
    {
        _bridge = bridge;
        // LoadAddinAsync sets the shim again with the bridge's host kind, so the latest attached
        // bridge wins.
        AddinWebView.ConfigureShim(BuildOfficeJsShim(bridge.HostKind));
    }

    public async Task LoadAddinAsync(OfficeAddinEntry entry, OfficeAddinCommandModel? command = null)
    {
        _currentEntry = entry;
        AddinTitleText.Text = entry.Name;
        AddinSubText.Text = string.IsNullOrEmpty(entry.Provider) ? "Office Web Add-in" : entry.Provider;

        // TaskpaneUrlを優先、次にStartUrl、最後にFunctionFileUrl
        var targetUrl = !string.IsNullOrWhiteSpace(command?.TaskpaneUrl)
            ? command!.TaskpaneUrl
            : (!string.IsNullOrWhiteSpace(entry.StartUrl) ? entry.StartUrl : entry.FunctionFileUrl);

        // Only CallFunction commands carry a function to run; any other command, or no command,
        // clears a function left over from an earlier load.
        _pendingFunctionCall = command?.ActionKind == OfficeCommandActionKind.CallFunction
            ? command.FunctionName
            : null;

        // A pending function needs the function file loaded, so that URL overrides the task pane
        // choice. If FunctionFileUrl is blank, the earlier URL is kept and the function is still
        // attempted after navigation.
        if (!string.IsNullOrEmpty(_pendingFunctionCall) && !string.IsNullOrWhiteSpace(entry.FunctionFileUrl))
        {
            targetUrl = entry.FunctionFileUrl;
        }

        // ランタイム連動アクションボタンの動的配置（CallFunction）
        var actionCmd = entry.Commands.Find(c => c.ActionKind == OfficeCommandActionKind.CallFunction);
        // The button shows the first CallFunction command of the entry, whatever command was
        // passed in, and its Tag is read back in OnRunActionClick.
        RunActionBtn.IsVisible = actionCmd != null;
        RunActionBtn.Tag = actionCmd;

        // Handlers are hooked before Navigate so the completion event of this load is not missed.
        EnsureHooksAttached();

        // The shim is rebuilt on every load and is also handed to the local server in
        // ResolveTargetUrl, so served pages and the web view get the same script.
        var shimJs = BuildOfficeJsShim(_bridge?.HostKind ?? OfficeHostKind.Unknown);
        AddinWebView.ConfigureShim(shimJs);

        if (!OperatingSystem.IsMacOS())
        {
            // The fallback text takes the place of the web view, and the method returns before any
            // URL is resolved or local server started.
            AddinWebView.IsVisible = false; // macOS 以外では空のネイティブ窓が案内文を覆うので出さない
            FallbackText.IsVisible = true;
            FallbackText.Text = "WKWebView Web Add-in ホストは macOS 実行時に有効になります。";
            HostStatusText.Text = "非macOS環境";
            return;
        }

        // The resolved URL, not the configured one, is shown, so a switch to the local server can
        // be seen in the status line.
        var resolvedUrl = ResolveTargetUrl(entry, targetUrl, shimJs);
        HostStatusText.Text = resolvedUrl;
        FallbackText.IsVisible = false;
        AddinWebView.IsVisible = true;
        AddinWebView.Navigate(resolvedUrl);

        await Task.CompletedTask;
    }

    private void EnsureHooksAttached()
    {
        if (_hooksAttached) return;
        AddinWebView.WebMessageReceived += OnWebMessageReceived;
        AddinWebView.NavigationCompleted += OnNavigationCompleted;
        _hooksAttached = true;
    }

    /// <summary>
    /// On success, either runs the pending function or just reports readiness; failures only update
    /// the status and keep any pending function for a later load.
    /// </summary>
    private async void OnNavigationCompleted(object? sender, bool isSuccess)
    {
        if (!isSuccess)
        {
            HostStatusText.Text = "接続エラー (WKWebView)";
            return;
        }

        if (!string.IsNullOrEmpty(_pendingFunctionCall))
        {
            // The name goes inside a single-quoted JavaScript string, so quotes are escaped, e.g.
            // it's becomes it\'s. It is cleared before the await so a second completion cannot run
            // it again.
            var fn = _pendingFunctionCall.Replace("'", "\\'");
            _pendingFunctionCall = null;
            await AddinWebView.ExecuteScriptAsync(
                $"window.__jalraTiaRunAction && window.__jalraTiaRunAction('{fn}');");
            HostStatusText.Text = $"実行完了: {fn}";
        }
        else
        {
            HostStatusText.Text = "アドイン接続中 (Office.js Ready)";
        }
    }

    /// <summary>
    /// Expects a message shaped like {"id": 3, "method": "word.insertText", "args": {...}}, which
    /// is what invokeHost in the shim sends.
    /// </summary>
    private async void OnWebMessageReceived(object? sender, string json)
    {
        if (_bridge is null || string.IsNullOrWhiteSpace(json))
        {
            return;
        }

        int? callId = null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing or non-integer id throws before callId is set, so no reply is sent and
            // nothing in the page can be resolved without an id anyway.
            callId = root.GetProperty("id").GetInt32();
            var method = root.GetProperty("method").GetString() ?? string.Empty;
            // Missing args become a default JsonElement, whose ValueKind is Undefined, and the
            // bridge receives that.
            var args = root.TryGetProperty("args", out var a) ? a : default;

            var result = await _bridge.HandleRpcAsync(method, args);
            // Serializing as object writes the runtime type's properties, not just those of the
            // declared return type.
            var resultJson = JsonSerializer.Serialize<object>(result);

            // The JSON text is written straight into the script as a JavaScript literal, settling
            // the promise that invokeHost stored under this id.
            await AddinWebView.ExecuteScriptAsync(
                $"window.__jalraTiaResolve({callId}, {resultJson});");
        }
        catch (Exception)
        {
            // 安全側で空の結果を返す
            if (callId is int id)
            {
                // After a failed call, an empty object settles the page's promise so the add-in
                // does not wait forever; an error from this script is swallowed as well.
                try { await AddinWebView.ExecuteScriptAsync($"window.__jalraTiaResolve({id}, {{}});"); }
                catch (Exception) { }
            }
        }
    }

    /// <summary>
    /// Checks are made in order: blank gives about:blank, an existing local file gives a file URI,
    /// a non-absolute string or a non-loopback host is returned unchanged, and a loopback URL whose
    /// port answers is also unchanged. Only a silent loopback port leads to serving files from the
    /// manifest's folder.
    /// </summary>
    private string ResolveTargetUrl(OfficeAddinEntry entry, string? targetUrl, string shimJs)
    {
        if (string.IsNullOrWhiteSpace(targetUrl)) return "about:blank";

        if (File.Exists(targetUrl))
        {
            return new Uri(targetUrl).AbsoluteUri;
        }

        if (!Uri.TryCreate(targetUrl, UriKind.Absolute, out var uri))
        {
            return targetUrl;
        }

        var isLocalhost =
            uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || uri.Host == "127.0.0.1";

        if (!isLocalhost || IsTcpPortOpen(uri.Host, uri.Port))
        {
            return targetUrl;
        }

        var assetRoot = Path.GetDirectoryName(entry.SourcePath);
        if (string.IsNullOrEmpty(assetRoot) || !Directory.Exists(assetRoot))
        {
            return targetUrl;
        }

        // Only the path is used, so any query string or fragment of the original URL is dropped
        // from the rewritten one.
        var relativePath = uri.AbsolutePath.TrimStart('/');
        var absoluteAssetPath = Path.Combine(assetRoot, relativePath.Replace('/', Path.DirectorySeparatorChar));

        if (!File.Exists(absoluteAssetPath))
        {
            return targetUrl;
        }

        // The previous server is disposed before a new one starts, keeping at most one open port
        // per pane.
        DisposeLocalServer();
        _localServer = new LocalAddinHttpServer(assetRoot, shimJs);
        return $"http://127.0.0.1:{_localServer.Port}/{relativePath}";
    }

    private void DisposeLocalServer()
    {
        _localServer?.Dispose();
        _localServer = null;
    }

    /// <summary>
    /// A port counts as open only if a connection completes within 90 ms; a timeout or any socket
    /// error gives false, and the client is disposed either way.
    /// </summary>
    private static bool IsTcpPortOpen(string host, int port)
    {
        try
        {
            using var client = new System.Net.Sockets.TcpClient();
            var asyncResult = client.BeginConnect(host, port, null, null);
            if (!asyncResult.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(90)))
            {
                return false;
            }
            client.EndConnect(asyncResult);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reloads the same entry with the button's command, which selects the function file and queues
    /// the function for the next completed navigation.
    /// </summary>
    private async void OnRunActionClick(object? sender, RoutedEventArgs e)
    {
        if (_currentEntry is not null && sender is Button btn && btn.Tag is OfficeAddinCommandModel cmd)
        {
            await LoadAddinAsync(_currentEntry, cmd);
        }
    }

    private void OnReloadClick(object? sender, RoutedEventArgs e)
    {
        // Only the web view reloads; the local server, if any, keeps running, and a pending
        // function is not set again.
        AddinWebView.Reload();
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        // The pane does not hide itself; the owner decides what closing means.
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Office.js 互換シムの生成。
    /// アドイン SPA が期待する <c>Office.onReady</c> / <c>Word.run</c> / <c>Excel.run</c> /
    /// <c>PowerPoint.run</c> を window に注入し、ホスト文書と双方向通信する。
    /// </summary>
    public static string BuildOfficeJsShim(OfficeHostKind hostKind)
    {
        // The host kind's enum name becomes the host field that onReady reports. The $$ raw string
        // makes single braces plain JavaScript, while double braces insert hostName.
        var hostName = hostKind.ToString();
        // The shim installs once per page through a flag. invokeHost numbers each call, keeps its
        // resolver in pending, and posts through the webkit jalratiaBridge handler as a JSON
        // string or through chrome.webview as an object, resolving {} at once when neither exists.
        // Word and PowerPoint objects queue work until ctx.sync runs it in order. Excel ranges are
        // tracked, and writes to values, formulas or fill color mark them dirty so sync sends
        // excel.setRange. onReady callbacks wait for DOMContentLoaded or run after 10 ms, and
        // actions.associate fills the map used by __jalraTiaRunAction.
        return $$"""

            (function() {
              if (window.__jalraTiaShimInstalled) return;
              window.__jalraTiaShimInstalled = true;

              var nextCallId = 1;
              var pending = {};

              window.__jalraTiaResolve = function(id, payload) {
                var p = pending[id];
                if (!p) return;
                delete pending[id];
                p.resolve(payload);
              };

              function invokeHost(method, args) {
                return new Promise(function(resolve) {
                  var id = nextCallId++;
                  pending[id] = { resolve: resolve };
                  var msg = { id: id, method: method, args: args || {} };
                  if (window.webkit && window.webkit.messageHandlers && window.webkit.messageHandlers.jalratiaBridge) {
                    window.webkit.messageHandlers.jalratiaBridge.postMessage(JSON.stringify(msg));
                  } else if (window.chrome && window.chrome.webview) {
                    window.chrome.webview.postMessage(msg);
                  } else {
                    resolve({});
                  }
                });
              }

              function makeWordTarget(scope) {
                var target = {
                  getHtml: function() {
                    var res = { value: '' };
                    target._queue.push(async function() {
                      var data = await invokeHost('word.getDocumentData', { scope: scope });
                      res.value = data.html || '';
                    });
                    return res;
                  },
                  insertText: function(text) {
                    target._queue.push(async function() {
                      await invokeHost('word.insertText', { text: text, scope: scope });
                    });
                  },
                  paragraphs: {
                    items: [],
                    load: function() {
                      target._queue.push(async function() {
                        var data = await invokeHost('word.getDocumentData', { scope: scope });
                        target.paragraphs.items = data.paragraphs || [];
                      });
                    }
                  },
                  _queue: []
                };
                return target;
              }

              window.Word = {
                run: async function(callback) {
                  var bodyTarget = makeWordTarget('body');
                  var selTarget = makeWordTarget('selection');
                  bodyTarget.paragraphs._queue = bodyTarget._queue;
                  selTarget.paragraphs._queue = selTarget._queue;
                  var ctx = {
                    document: {
                      body: bodyTarget,
                      getSelection: function() { return selTarget; }
                    },
                    sync: async function() {
                      var tasks = bodyTarget._queue.splice(0).concat(selTarget._queue.splice(0));
                      for (var i = 0; i < tasks.length; i++) await tasks[i]();
                    }
                  };
                  return await callback(ctx);
                }
              };

              function makeExcelRange(address) {
                var queue = [];
                var rObj = {
                  address: address || '',
                  values: [[]],
                  formulas: [[]],
                  format: { fill: { _color: '', get color() { return this._color; }, set color(v) { this._color = v; rObj._dirty = true; } } },
                  load: function() {
                    queue.push(async function() {
                      var d = await invokeHost('excel.getRange', { address: address });
                      rObj.values = d.values || [[]];
                      rObj.formulas = d.formulas || [[]];
                      rObj.address = d.address || address;
                    });
                  },
                  _commit: async function() {
                    for (var i = 0; i < queue.length; i++) await queue[i]();
                    queue = [];
                    if (rObj._dirty) {
                      await invokeHost('excel.setRange', { address: address, values: rObj._written, fillColor: rObj.format.fill.color || null });
                      rObj._dirty = false; rObj._written = null;
                    }
                  },
                  _dirty: false
                };
                return new Proxy(rObj, {
                  set: function(t, prop, val) {
                    t[prop] = val;
                    if (prop === 'values' || prop === 'formulas') { t._dirty = true; t._written = val; }
                    return true;
                  }
                });
              }

              window.Excel = {
                run: async function(callback) {
                  var tracked = [];
                  var ctx = {
                    workbook: {
                      getSelectedRange: function() { var r = makeExcelRange(''); tracked.push(r); return r; },
                      worksheets: {
                        getActiveWorksheet: function() {
                          return { getRange: function(addr) { var r = makeExcelRange(addr); tracked.push(r); return r; } };
                        }
                      }
                    },
                    sync: async function() {
                      for (var i = 0; i < tracked.length; i++) await tracked[i]._commit();
                    }
                  };
                  return await callback(ctx);
                }
              };

              window.PowerPoint = {
                run: async function(callback) {
                  var queue = [];
                  var slidesObj = {
                    items: [],
                    load: function() {
                      queue.push(async function() {
                        var d = await invokeHost('ppt.getSlides', {});
                        slidesObj.items = d.slides || [];
                      });
                    },
                    add: function(opts) {
                      queue.push(async function() {
                        await invokeHost('ppt.addSlide', opts || {});
                      });
                    }
                  };
                  var ctx = {
                    presentation: { slides: slidesObj },
                    sync: async function() {
                      var items = queue.splice(0);
                      for (var i = 0; i < items.length; i++) await items[i]();
                    }
                  };
                  return await callback(ctx);
                }
              };

              var actionMap = {};
              var readyCallbacks = [];
              window.Office = {
                HostType: { Word: 'Word', Excel: 'Excel', PowerPoint: 'PowerPoint' },
                CoercionType: { Html: 'html', Text: 'text' },
                InsertLocation: { Replace: 'Replace', Start: 'Start', End: 'End', Before: 'Before', After: 'After' },
                onReady: function(cb) {
                  if (typeof cb === 'function') {
                    if (document.readyState === 'loading') readyCallbacks.push(cb);
                    else setTimeout(function() { cb({ host: '{{hostName}}', platform: 'Mac' }); }, 10);
                  }
                  return Promise.resolve({ host: '{{hostName}}', platform: 'Mac' });
                },
                initialize: function() {},
                actions: {
                  associate: function(name, fn) { actionMap[name] = fn; }
                },
                context: {
                  document: {
                    getSelectedDataAsync: function(coercion, cb) {
                      invokeHost('word.getDocumentData', { scope: 'selection' }).then(function(d) {
                        if (cb) cb({ status: 'succeeded', value: coercion === 'html' ? d.html : d.text });
                      });
                    }
                  }
                }
              };

              window.__jalraTiaRunAction = function(name) {
                var fn = actionMap[name];
                if (typeof fn === 'function') fn({ completed: function() {} });
              };

              document.addEventListener('DOMContentLoaded', function() {
                readyCallbacks.forEach(function(cb) { try { cb({ host: '{{hostName}}', platform: 'Mac' }); } catch (e) {} });
              });
            })();
            """;
    }
}
