/*
 * Hosts an Office web add-in page in a WebView2 control and supplies Office.js through an injected
 * script, which forwards document calls to a host-side bridge. LoadAddinAsync picks a URL from the
 * command or the entry and initializes the WebView once through EnsureWebViewReadyAsync.
 * ResolveTargetUrl may remap a dead localhost URL to a virtual host over the add-in's folder
 * before navigation. The script posts {id, method, args} messages, and OnWebMessageReceived checks
 * the sender's origin, calls the bridge, and resolves the matching promise by id. A function name
 * left pending by the load is run by OnNavigationCompleted once the page loads.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using DaldeTix.Core.Addins;

namespace DaldeTix.UI.Controls
{
    public partial class OfficeAddinHostPane : UserControl
    {
        /// <summary>
        /// Supplies HostKind to the script and handles every RPC from the page. While it is null,
        /// page messages go unanswered and the script reports an Unknown host.
        /// </summary>
        private IOfficeAddinBridge? _bridge;
        /// <summary>
        /// Entry last loaded; OnRunActionClick loads it again with the button's command.
        /// </summary>
        private OfficeAddinEntry? _currentEntry;
        /// <summary>
        /// Function to invoke after a successful navigation. It is cleared on first use, so a later
        /// reload does not run it again.
        /// </summary>
        private string? _pendingFunctionCall;
        private string? _addinOrigin;
        /// <summary>
        /// Set only after every handler and the startup script are registered, so a setup that
        /// throws is retried on the next load.
        /// </summary>
        private bool _coreInitialized = false;

        public event EventHandler? CloseRequested;

        public OfficeAddinHostPane()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Replaces any earlier bridge. Each message is handled by whichever bridge is attached
        /// when it arrives.
        /// </summary>
        public void AttachBridge(IOfficeAddinBridge bridge)
        {
            _bridge = bridge;
        }

        /// <summary>
        /// URL precedence is the command's TaskpaneUrl, then the entry's StartUrl, then
        /// FunctionFileUrl. An ExecuteFunction command switches to FunctionFileUrl when the entry
        /// has one. Failures during setup, resolution or navigation are shown in the fallback text
        /// rather than thrown.
        /// </summary>
        public async Task LoadAddinAsync(OfficeAddinEntry entry, OfficeAddinCommandModel? command = null)
        {
            _currentEntry = entry;
            AddinTitleText.Text = entry.Name;
            AddinSubText.Text = string.IsNullOrEmpty(entry.Provider) ? "Office Web Add-in" : entry.Provider;

            string targetUrl = !string.IsNullOrWhiteSpace(command?.TaskpaneUrl)
                ? command.TaskpaneUrl
                : !string.IsNullOrWhiteSpace(entry.StartUrl)
                    ? entry.StartUrl
                    : entry.FunctionFileUrl;

            // Only ExecuteFunction commands leave a name to run after load; any other command, or
            // none, clears a stale pending name.
            _pendingFunctionCall = command?.ActionKind == OfficeCommandActionKind.ExecuteFunction
                ? command.FunctionName
                : null;

            if (!string.IsNullOrEmpty(_pendingFunctionCall) && !string.IsNullOrWhiteSpace(entry.FunctionFileUrl))
            {
                targetUrl = entry.FunctionFileUrl;
            }

            // The button is bound to the entry's first ExecuteFunction command, whichever command
            // opened the pane. Find returns null when there is none, which hides the button.
            var funcCmd = entry.Commands.Find(c => c.ActionKind == OfficeCommandActionKind.ExecuteFunction);
            RunActionBtn.Visibility = funcCmd != null ? Visibility.Visible : Visibility.Collapsed;
            RunActionBtn.Tag = funcCmd;

            try
            {
                // Must precede ResolveTargetUrl, which may set a virtual host mapping on
                // CoreWebView2 and needs it to exist.
                await EnsureWebViewReadyAsync();
                string resolvedUrl = ResolveTargetUrl(entry, targetUrl);
                _addinOrigin = GetOrigin(resolvedUrl);
                HostStatusText.Text = resolvedUrl;
                FallbackText.Visibility = Visibility.Collapsed;
                AddinWebView.Visibility = Visibility.Visible;
                AddinWebView.CoreWebView2.Navigate(resolvedUrl);
            }
            catch (Exception ex)
            {
                AddinWebView.Visibility = Visibility.Collapsed;
                FallbackText.Visibility = Visibility.Visible;
                // If setup itself threw, _coreInitialized is still false and the next load tries
                // again.
                FallbackText.Text = "WebView2 アドインの初期化に失敗しました:\n" + ex.Message;
                HostStatusText.Text = "初期化エラー";
            }
        }

        /// <summary>
        /// Sets up the core once; the null check on CoreWebView2 also forces a fresh setup if the
        /// core is gone. The data folder lives under the user's LocalApplicationData.
        /// </summary>
        private async Task EnsureWebViewReadyAsync()
        {
            if (_coreInitialized && AddinWebView.CoreWebView2 != null) return;

            string userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DaldeTix", "WebView2");
            Directory.CreateDirectory(userDataFolder);

            var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
            await AddinWebView.EnsureCoreWebView2Async(env);

            // Turns a missing core into an exception, which LoadAddinAsync shows in its fallback
            // text.
            var core = AddinWebView.CoreWebView2 ?? throw new InvalidOperationException("CoreWebView2 initialization failed.");

            core.ServerCertificateErrorDetected += (_, e) =>
            {
                if (Uri.TryCreate(e.RequestUri, UriKind.Absolute, out Uri? certUri) &&
                    certUri.Scheme == Uri.UriSchemeHttps &&
                    (certUri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || certUri.Host == "127.0.0.1"))
                {
                    e.Action = CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
                }
            };

            // Every request under this Office.js library prefix is answered with the local script
            // instead of the hosted library.
            core.AddWebResourceRequestedFilter("https://appsforoffice.microsoft.com/lib/*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, e) =>
            {
                // The host kind is read at request time, so it follows the bridge attached at that
                // moment.
                string shimJs = BuildOfficeJsShim(_bridge?.HostKind ?? OfficeHostKind.Unknown);
                var stream = new MemoryStream(Encoding.UTF8.GetBytes(shimJs));
                e.Response = core.Environment.CreateWebResourceResponse(stream, 200, "OK", "Content-Type: application/javascript; charset=utf-8");
            };

            core.WebMessageReceived += OnWebMessageReceived;
            core.NavigationCompleted += OnNavigationCompleted;
            // Also injected into every document before its own scripts run, so the Office globals
            // exist without a library tag. The host kind is fixed here at setup. The
            // __jalraTiaShimInstalled guard stops a second copy, served for the intercepted
            // library, from reinstalling.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(BuildOfficeJsShim(_bridge?.HostKind ?? OfficeHostKind.Unknown));
            _coreInitialized = true;
        }

        /// <summary>
        /// On failure only the status changes, and any pending function waits for a later
        /// successful navigation.
        /// </summary>
        private async void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
            {
                HostStatusText.Text = $"接続エラー ({e.WebErrorStatus})";
                return;
            }

            if (!string.IsNullOrEmpty(_pendingFunctionCall) && AddinWebView.CoreWebView2 != null)
            {
                // The name goes into a single-quoted JS literal, so quotes are backslash-escaped;
                // run'It becomes run\'It. It is cleared before the await so a navigation
                // completing meanwhile cannot run it twice.
                string fn = _pendingFunctionCall.Replace("'", "\\'");
                _pendingFunctionCall = null;
                // Looks the name up in the script's action map; a name the page never associated
                // does nothing, and the status text is set either way.
                await AddinWebView.CoreWebView2.ExecuteScriptAsync($"window.__jalraTiaRunAction('{fn}');");
                HostStatusText.Text = "実行完了: " + fn;
            }
            else
            {
                HostStatusText.Text = "アドイン接続中 (Office.js Ready)";
            }
        }

        /// <summary>
        /// Runs on the UI thread for each message posted by the script's invokeHost. If the bridge
        /// or core is missing, or the origin differs, the promise for that id is left unresolved.
        /// </summary>
        private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (_bridge == null || AddinWebView.CoreWebView2 == null) return;

            string? sourceOrigin = GetOrigin(e.Source);
            if (_addinOrigin == null || sourceOrigin == null ||
                !string.Equals(sourceOrigin, _addinOrigin, StringComparison.OrdinalIgnoreCase))
                return;

            int? callId = null;
            try
            {
                using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                var root = doc.RootElement;
                callId = root.GetProperty("id").GetInt32();
                string method = root.GetProperty("method").GetString() ?? string.Empty;
                // Missing args becomes a default JsonElement, whose ValueKind is Undefined, and is
                // passed to the bridge as is.
                JsonElement args = root.TryGetProperty("args", out var argsEl) ? argsEl : default;

                var result = await _bridge.HandleRpcAsync(method, args);
                // Serializing as object uses the result's runtime type, so all its public
                // properties reach the page. The JSON text is spliced into the script as a JS
                // literal.
                string json = JsonSerializer.Serialize<object>(result);
                await AddinWebView.CoreWebView2.ExecuteScriptAsync($"window.__jalraTiaResolve({callId}, {json});");
            }
            catch
            {
                if (callId.HasValue)
                {
                    try { await AddinWebView.CoreWebView2.ExecuteScriptAsync($"window.__jalraTiaResolve({callId.Value}, {{}});"); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Checks run in order: blank gives about:blank; an existing file path gives a file URI; a
        /// relative URL, a non-local host or a listening local port is returned unchanged. Only a
        /// local server that is down leads to a lookup in the folder of the entry's SourcePath.
        /// </summary>
        private string ResolveTargetUrl(OfficeAddinEntry entry, string targetUrl)
        {
            if (string.IsNullOrWhiteSpace(targetUrl)) return "about:blank";

            if (File.Exists(targetUrl)) return new Uri(targetUrl).AbsoluteUri;

            if (!Uri.TryCreate(targetUrl, UriKind.Absolute, out Uri? uri)) return targetUrl;

            if (!uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) && uri.Host != "127.0.0.1")
                return targetUrl;

            if (IsTcpPortOpen(uri.Host, uri.Port)) return targetUrl;

            string? folder = Path.GetDirectoryName(entry.SourcePath);
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return targetUrl;

            string localPath = uri.AbsolutePath.TrimStart('/');
            string fullLocal = Path.Combine(folder, localPath.Replace('/', Path.DirectorySeparatorChar));

            if (File.Exists(fullLocal))
            {
                // Serves the whole folder under this host name; Allow lets pages from any origin
                // fetch from it.
                AddinWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "jalratia-addin.local",
                    folder,
                    CoreWebView2HostResourceAccessKind.Allow);

                return $"https://jalratia-addin.local/{localPath}";
            }

            return targetUrl;
        }

        private static string? GetOrigin(string? url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)) return null;
            string origin = uri.GetLeftPart(UriPartial.Authority);
            return string.IsNullOrEmpty(origin) ? null : origin;
        }

        /// <summary>
        /// Blocks the UI thread for up to 90 ms. A slower connect counts as closed, and so does a
        /// refused one, which throws from EndConnect.
        /// </summary>
        private static bool IsTcpPortOpen(string host, int port)
        {
            try
            {
                using var client = new System.Net.Sockets.TcpClient();
                var connectTask = client.BeginConnect(host, port, null, null);
                if (!connectTask.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(90)))
                    return false;
                client.EndConnect(connectTask);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Loading with the tagged command marks its function as pending, so the entry is loaded
        /// again, with FunctionFileUrl when present, and the function runs after load.
        /// </summary>
        private async void OnRunActionClick(object sender, RoutedEventArgs e)
        {
            if (_currentEntry != null && sender is Button b && b.Tag is OfficeAddinCommandModel cmd)
            {
                await LoadAddinAsync(_currentEntry, cmd);
            }
        }

        /// <summary>
        /// Does nothing before the first successful setup.
        /// </summary>
        private void OnReloadClick(object sender, RoutedEventArgs e)
        {
            if (_coreInitialized) AddinWebView.CoreWebView2?.Reload();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The enum name of hostKind is embedded in the host reported by Office.onReady. Doubled
        /// braces become literal braces in the interpolated string. Inside the script, calls are
        /// queued and run only on ctx.sync. Each task awaits invokeHost, which posts {id, method,
        /// args} and waits for __jalraTiaResolve with that id; outside WebView2 it resolves with an
        /// empty object at once.
        /// </summary>
        private static string BuildOfficeJsShim(OfficeHostKind hostKind)
        {
            string hostTypeName = hostKind.ToString();
            // Word targets share one queue with their paragraphs. Excel ranges become dirty when
            // values, formulas or the fill color are written, and send one setRange per sync.
            // Office.onReady queues callbacks until DOMContentLoaded, or calls them after 10 ms
            // once the document has loaded. actions.associate fills the map used by
            // __jalraTiaRunAction, which passes an event whose completed does nothing.
            return $@"
(function() {{
  if (window.__jalraTiaShimInstalled) return;
  window.__jalraTiaShimInstalled = true;

  var nextCallId = 1;
  var pending = {{}};

  window.__jalraTiaResolve = function(id, payload) {{
    var p = pending[id];
    if (!p) return;
    delete pending[id];
    p.resolve(payload);
  }};

  function invokeHost(method, args) {{
    return new Promise(function(resolve) {{
      var id = nextCallId++;
      pending[id] = {{ resolve: resolve }};
      if (window.chrome && window.chrome.webview) {{
        window.chrome.webview.postMessage({{ id: id, method: method, args: args || {{}} }});
      }} else {{
        resolve({{}});
      }}
    }});
  }}

  function makeWordTarget(scope) {{
    var target = {{
      getHtml: function() {{
        var res = {{ value: '' }};
        target._queue.push(async function() {{
          var data = await invokeHost('word.getDocumentData', {{ scope: scope }});
          res.value = data.html || '';
        }});
        return res;
      }},
      insertText: function(text) {{
        target._queue.push(async function() {{
          await invokeHost('word.insertText', {{ text: text, scope: scope }});
        }});
      }},
      paragraphs: {{
        items: [],
        load: function() {{
          target._queue.push(async function() {{
            var data = await invokeHost('word.getDocumentData', {{ scope: scope }});
            target.paragraphs.items = data.paragraphs || [];
          }});
        }}
      }},
      _queue: []
    }};
    return target;
  }}

  window.Word = {{
    run: async function(callback) {{
      var bodyTarget = makeWordTarget('body');
      var selTarget = makeWordTarget('selection');
      bodyTarget.paragraphs._queue = bodyTarget._queue;
      selTarget.paragraphs._queue = selTarget._queue;
      var ctx = {{
        document: {{
          body: bodyTarget,
          getSelection: function() {{ return selTarget; }}
        }},
        sync: async function() {{
          var tasks = bodyTarget._queue.splice(0).concat(selTarget._queue.splice(0));
          for (var i = 0; i < tasks.length; i++) await tasks[i]();
        }}
      }};
      return await callback(ctx);
    }}
  }};

  function makeExcelRange(address) {{
    var queue = [];
    var rObj = {{
      address: address || '',
      values: [[]],
      formulas: [[]],
      format: {{ fill: {{ _color: '', get color() {{ return this._color; }}, set color(v) {{ this._color = v; rObj._dirty = true; }} }} }},
      load: function() {{
        queue.push(async function() {{
          var d = await invokeHost('excel.getRange', {{ address: address }});
          rObj.values = d.values || [[]];
          rObj.formulas = d.formulas || [[]];
          rObj.address = d.address || address;
        }});
      }},
      _commit: async function() {{
        for (var i = 0; i < queue.length; i++) await queue[i]();
        queue = [];
        if (rObj._dirty) {{
          await invokeHost('excel.setRange', {{ address: address, values: rObj._written, fillColor: rObj.format.fill.color || null }});
          rObj._dirty = false; rObj._written = null;
        }}
      }},
      _dirty: false
    }};
    return new Proxy(rObj, {{
      set: function(t, prop, val) {{
        t[prop] = val;
        if (prop === 'values' || prop === 'formulas') {{ t._dirty = true; t._written = val; }}
        return true;
      }}
    }});
  }}

  window.Excel = {{
    run: async function(callback) {{
      var tracked = [];
      var ctx = {{
        workbook: {{
          getSelectedRange: function() {{ var r = makeExcelRange(''); tracked.push(r); return r; }},
          worksheets: {{
            getActiveWorksheet: function() {{
              return {{ getRange: function(addr) {{ var r = makeExcelRange(addr); tracked.push(r); return r; }} }};
            }}
          }}
        }},
        sync: async function() {{
          for (var i = 0; i < tracked.length; i++) await tracked[i]._commit();
        }}
      }};
      return await callback(ctx);
    }}
  }};

  window.PowerPoint = {{
    run: async function(callback) {{
      var queue = [];
      var slidesObj = {{
        items: [],
        load: function() {{
          queue.push(async function() {{
            var d = await invokeHost('ppt.getSlides', {{}});
            slidesObj.items = d.slides || [];
          }});
        }},
        add: function(opts) {{
          queue.push(async function() {{
            await invokeHost('ppt.addSlide', opts || {{}});
          }});
        }}
      }};
      var ctx = {{
        presentation: {{ slides: slidesObj }},
        sync: async function() {{
          var items = queue.splice(0);
          for (var i = 0; i < items.length; i++) await items[i]();
        }}
      }};
      return await callback(ctx);
    }}
  }};

  var actionMap = {{}};
  var readyCallbacks = [];
  window.Office = {{
    HostType: {{ Word: 'Word', Excel: 'Excel', PowerPoint: 'PowerPoint' }},
    CoercionType: {{ Html: 'html', Text: 'text' }},
    InsertLocation: {{ Replace: 'Replace', Start: 'Start', End: 'End', Before: 'Before', After: 'After' }},
    onReady: function(cb) {{
      if (typeof cb === 'function') {{
        if (document.readyState === 'loading') readyCallbacks.push(cb);
        else setTimeout(function() {{ cb({{ host: '{hostTypeName}', platform: 'PC' }}); }}, 10);
      }}
      return Promise.resolve({{ host: '{hostTypeName}', platform: 'PC' }});
    }},
    initialize: function() {{}},
    actions: {{
      associate: function(name, fn) {{ actionMap[name] = fn; }}
    }},
    context: {{
      document: {{
        getSelectedDataAsync: function(coercion, cb) {{
          invokeHost('word.getDocumentData', {{ scope: 'selection' }}).then(function(d) {{
            if (cb) cb({{ status: 'succeeded', value: coercion === 'html' ? d.html : d.text }});
          }});
        }}
      }}
    }}
  }};

  window.__jalraTiaRunAction = function(name) {{
    var fn = actionMap[name];
    if (typeof fn === 'function') fn({{ completed: function() {{}} }});
  }};

  document.addEventListener('DOMContentLoaded', function() {{
    readyCallbacks.forEach(function(cb) {{ try {{ cb({{ host: '{hostTypeName}', platform: 'PC' }}); }} catch (e) {{}} }});
  }});
}})();";
        }
    }
}
