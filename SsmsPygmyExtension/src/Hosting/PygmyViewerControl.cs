/*
 * Embeds a WebView2 browser that shows the packaged web viewer and hands it the latest load
 * request. LoadAsync stores the request, starts or joins one shared initialization, and then tries
 * to send. The page's "dtsx/webviewReady" message also tries to send, so the request goes out once
 * the page is ready and a request is stored, whichever happens last. Initialization creates a
 * per-process user data folder, injects the bridge script, attaches the message and navigation
 * handlers, and navigates to the local asset folder through a virtual host. DOM and layout
 * diagnostics run only when the diagnostics variable is "1".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SsmsPygmyExtension.Interop;

namespace SsmsPygmyExtension.Hosting
{
    public sealed class PygmyViewerControl : UserControl
    {
        private const string VirtualHostName = "welrerio-pygmy.local";
        private const string VerboseDiagnosticsEnvironmentVariable = "PYGMY_SSMS_VERBOSE_DIAGNOSTICS";
        /// <summary>
        /// This color is used for the control and the WebView2 default background. It also appears
        /// as FFF7F9FC in WEBVIEW2_DEFAULT_BACKGROUND_COLOR, where F7, F9 and FC are 247, 249 and
        /// 252 and FF is an opaque alpha.
        /// </summary>
        private static readonly System.Drawing.Color ViewerBackgroundColor = System.Drawing.Color.FromArgb(247, 249, 252);
        /// <summary>
        /// Read once at type initialization, and only the exact string "1" enables diagnostics, so
        /// values like "true" leave them off.
        /// </summary>
        private static readonly bool VerboseDiagnosticsEnabled =
            string.Equals(Environment.GetEnvironmentVariable(VerboseDiagnosticsEnvironmentVariable), "1", StringComparison.Ordinal);
        private readonly WebView2 _webView;
        private Action<string>? _log;
        /// <summary>
        /// Holds the latest request given to LoadAsync. A newer call replaces it, and it is never
        /// cleared, so every later ready message sends it again.
        /// </summary>
        private ViewerLoadRequest? _pendingRequest;
        /// <summary>
        /// Set only when the page posts "dtsx/webviewReady"; until then, requests wait in
        /// _pendingRequest.
        /// </summary>
        private bool _webViewReady;
        /// <summary>
        /// Set only when a run of EnsureInitializedAsync reaches its end, so a run that threw is
        /// repeated in full by the next load.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// The initialization in progress or done. A load that comes while another is still
        /// initializing awaits the same one; one that failed is dropped so the next load runs it
        /// again.
        /// </summary>
        private Task? _initializationTask;
        private int _snapshotSequence;

        /// <summary>
        /// Only builds the controls; the browser core is created later, by the first LoadAsync.
        /// </summary>
        public PygmyViewerControl()
        {
            AutoScaleMode = AutoScaleMode.None;
            Dock = DockStyle.Fill;
            Margin = Padding.Empty;
            Padding = Padding.Empty;
            BackColor = ViewerBackgroundColor;

            _webView = new WebView2
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                DefaultBackgroundColor = ViewerBackgroundColor
            };

            ParentChanged += OnParentChanged;
            SizeChanged += OnViewerSizeChanged;

            Controls.Add(_webView);
        }

        public void SetLogger(Action<string>? log)
        {
            _log = log;
        }

        /// <summary>
        /// Runs on the UI thread. Example: two loads arrive before initialization ends. Both await
        /// the same task, the second request overwrites the first, and only the second is sent. If
        /// initialization throws, the exception reaches the waiting caller and the cached task is
        /// cleared, so the next call starts over.
        /// </summary>
        public async Task LoadAsync(ViewerLoadRequest request, CancellationToken cancellationToken)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            _pendingRequest = request ?? throw new ArgumentNullException(nameof(request));
            var initializationTask = _initializationTask ??= EnsureInitializedAsync(cancellationToken);
            try
            {
                await initializationTask;
            }
            catch when (ReferenceEquals(_initializationTask, initializationTask))
            {
                // The filter clears the field only while it still holds this task, so a retry that
                // another caller has already started is not thrown away.
                _initializationTask = null;
                throw;
            }

            // Sends only if the page has already reported ready; otherwise the ready message sends
            // the request later.
            TrySendPendingRequest();
        }

        /// <summary>
        /// Because the task is shared, the token is the one from the LoadAsync call that started
        /// it, and only the first thread switch observes it.
        /// </summary>
        private async Task EnsureInitializedAsync(CancellationToken cancellationToken)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            if (_isInitialized)
            {
                return;
            }

            // Subscribed before EnsureCoreWebView2Async so a failed initialization is reported to
            // the user. Unsubscribing first keeps it attached once when a failed initialization is
            // run again.
            _webView.CoreWebView2InitializationCompleted -= OnCoreWebView2InitializationCompleted;
            _webView.CoreWebView2InitializationCompleted += OnCoreWebView2InitializationCompleted;

            // One folder per process, created if it does not exist, so separate SSMS processes
            // never share a browser profile.
            var userDataFolder = ResolveWebViewUserDataDirectory();
            Directory.CreateDirectory(userDataFolder);
            _log?.Invoke($"Initializing embedded viewer with WebView2 user data folder '{userDataFolder}'.");
            // Set process-wide before the browser is created; the value repeats
            // ViewerBackgroundColor in ARGB hex.
            Environment.SetEnvironmentVariable("WEBVIEW2_DEFAULT_BACKGROUND_COLOR", "FFF7F9FC", EnvironmentVariableTarget.Process);
            // These Chromium switches turn off GPU rendering, GPU compositing and native window
            // occlusion tracking for this browser environment.
            var environmentOptions = new CoreWebView2EnvironmentOptions(
                additionalBrowserArguments: "--disable-gpu --disable-gpu-compositing --disable-features=CalculateNativeWinOcclusion");
            var environment = await CoreWebView2Environment.CreateAsync(
                browserExecutableFolder: null,
                userDataFolder: userDataFolder,
                options: environmentOptions);
            await _webView.EnsureCoreWebView2Async(environment);

            var extensionAssemblyPath = Assembly.GetExecutingAssembly().Location;
            var extensionRoot = Path.GetDirectoryName(extensionAssemblyPath) ?? throw new InvalidOperationException("Could not resolve extension installation directory.");
            // The bridge script lives under src/webview next to the assembly, while the page
            // assets come from webview. If the script file is absent, this step is skipped without
            // a log line.
            var bridgeScriptPath = Path.Combine(extensionRoot, "src", "webview", "ssms-webview-host.js");
            if (File.Exists(bridgeScriptPath))
            {
                var bridgeScriptText = File.ReadAllText(bridgeScriptPath);
                // Registered before navigation, so it runs in index.html and in every later
                // document, before the page's own scripts.
                await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(bridgeScriptText);
            }

            // The handlers are attached before Source is set, so neither the ready message nor the
            // first navigation result can be missed.
            _webView.CoreWebView2.WebMessageReceived += CoreWebView2OnWebMessageReceived;
            _webView.CoreWebView2.NavigationCompleted += CoreWebView2OnNavigationCompleted;
            _webView.DefaultBackgroundColor = ViewerBackgroundColor;
            _webView.ZoomFactor = 1.0;

            _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            _webView.CoreWebView2.Settings.AreDevToolsEnabled = true;
            _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            _webView.BringToFront();
            _webView.Focus();
            if (VerboseDiagnosticsEnabled)
            {
                _log?.Invoke($"Embedded viewer control bounds: {_webView.Bounds}, client={_webView.ClientSize}, visible={_webView.Visible}, dock={_webView.Dock}, zoom={_webView.ZoomFactor}, background={_webView.DefaultBackgroundColor}.");
            }

            var assetRoot = Path.Combine(extensionRoot, "webview");
            var indexPath = Path.Combine(assetRoot, "index.html");

            // If index.html is missing, a fixed HTML notice is shown instead. Initialization still
            // counts as done, so later loads do not retry it.
            if (!File.Exists(indexPath))
            {
                _log?.Invoke($"Embedded viewer assets missing at '{indexPath}'.");
                _webView.NavigateToString("<html><body><h2>Pygmy web assets not found.</h2><p>Run <code>node scripts/prepare-webview.mjs</code> before building VSIX.</p></body></html>");
            }
            else
            {
                // The Allow setting lets pages from any origin reach the files under this host
                // name.
                _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    VirtualHostName,
                    assetRoot,
                    CoreWebView2HostResourceAccessKind.Allow);
                var source = new Uri($"https://{VirtualHostName}/index.html");
                _log?.Invoke($"Navigating embedded viewer to '{source}'.");
                _webView.Source = source;
            }

            _isInitialized = true;
        }

        /// <summary>
        /// Puts the per-process folder under the most recently written SSMS profile folder that
        /// matches "22.*", or under a fixed local-application-data path when there is none.
        /// Example: with 22.0_a written yesterday and 22.1_b written today, process 4120 gets
        /// SSMS\22.1_b\WELRERIO Pygmy\WebView2\Session-4120.
        /// </summary>
        private static string ResolveWebViewUserDataDirectory()
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var ssmsRoot = Path.Combine(localAppData, "Microsoft", "SSMS");
            if (Directory.Exists(ssmsRoot))
            {
                var latestSsmsProfile = new DirectoryInfo(ssmsRoot)
                    .EnumerateDirectories("22.*")
                    .OrderByDescending(directory => directory.LastWriteTimeUtc)
                    .FirstOrDefault();

                if (latestSsmsProfile is not null)
                {
                    return Path.Combine(
                        latestSsmsProfile.FullName,
                        "WELRERIO Pygmy",
                        "WebView2",
                        $"Session-{Process.GetCurrentProcess().Id}");
                }
            }

            return Path.Combine(
                localAppData,
                "WELRERIO",
                "Pygmy",
                "SSMS22",
                "WebView2",
                $"Session-{Process.GetCurrentProcess().Id}");
        }

        /// <summary>
        /// Only failures are acted on: the exception goes to the log and a message box tells the
        /// user.
        /// </summary>
        private void OnCoreWebView2InitializationCompleted(object? sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
            {
                _log?.Invoke($"Embedded viewer initialization failed: {e.InitializationException}");
                MessageBox.Show("Failed to initialize embedded Pygmy viewer.", "WELRERIO Pygmy", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The async work runs outside the event handler, and any exception it lets escape goes to
        /// LogBackgroundException through FileAndForget.
        /// </summary>
        private void CoreWebView2OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            HandleNavigationCompletedAsync(e).FileAndForget(
                "SsmsPygmyExtension/ViewerNavigationCompleted",
                "Failed while handling embedded viewer navigation completion.",
                LogBackgroundException);
        }

        /// <summary>
        /// Logs the outcome of each navigation, including the fallback notice. With diagnostics on,
        /// a successful navigation also captures a DOM snapshot tagged navigation-complete.
        /// </summary>
        private async Task HandleNavigationCompletedAsync(CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                _log?.Invoke($"Embedded viewer navigation completed: '{_webView.Source}'.");
                if (VerboseDiagnosticsEnabled)
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    await CaptureViewerSnapshotAsync("navigation-complete");
                }

                return;
            }

            _log?.Invoke($"Embedded viewer navigation failed with status '{e.WebErrorStatus}' for '{_webView.Source}'.");
        }

        private void CoreWebView2OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            HandleWebMessageReceivedAsync(e).FileAndForget(
                "SsmsPygmyExtension/ViewerWebMessageReceived",
                "Failed while handling an embedded viewer web message.",
                LogBackgroundException);
        }

        /// <summary>
        /// Dispatches on the payload's type. "ready" marks the page ready and sends the stored
        /// request. "error" logs the message and shows a warning box. "warn" logs the message with
        /// its context and, with diagnostics on, takes a snapshot. Any other type is ignored.
        /// Example: {"type":"dtsx/webviewWarn","message":"x","context":{"a":1}} logs "Viewer
        /// reported warning: x context={"a":1}". The bare catch swallows parse errors as well as
        /// any failure in the later steps.
        /// </summary>
        private async Task HandleWebMessageReceivedAsync(CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                var payload = JObject.Parse(e.WebMessageAsJson);
                var type = payload["type"]?.ToString();
                if (string.Equals(type, "dtsx/webviewReady", StringComparison.Ordinal))
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    _webViewReady = true;
                    TrySendPendingRequest();
                    return;
                }

                if (string.Equals(type, "dtsx/webviewError", StringComparison.Ordinal))
                {
                    var error = payload["message"]?.ToString() ?? "Unknown viewer error.";
                    _log?.Invoke($"Viewer reported error: {error}");
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    MessageBox.Show(error, "WELRERIO Pygmy", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else if (string.Equals(type, "dtsx/webviewWarn", StringComparison.Ordinal))
                {
                    var warning = payload["message"]?.ToString() ?? "Unknown viewer warning.";
                    // Formatting.None writes the context as single-line JSON. When there is no
                    // context the result is null, and the shorter message is used.
                    var context = payload["context"]?.ToString(Formatting.None);
                    _log?.Invoke(string.IsNullOrWhiteSpace(context)
                        ? $"Viewer reported warning: {warning}"
                        : $"Viewer reported warning: {warning} context={context}");

                    if (VerboseDiagnosticsEnabled)
                    {
                        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                        await CaptureViewerSnapshotAsync("webview-warning");
                    }
                }
            }
            catch
            {
                // Ignore non-json or unexpected host messages.
            }
        }

        /// <summary>
        /// Writes each exception that escapes a fire-and-forget handler to the log, then returns
        /// false to FileAndForget as the filter's answer.
        /// </summary>
        private bool LogBackgroundException(Exception exception)
        {
            _log?.Invoke($"Embedded viewer background operation failed: {exception}");
            return false;
        }

        /// <summary>
        /// Must run on the UI thread. Sends nothing until the page is ready, a request is stored
        /// and the browser core exists. It then posts a progress message at 1 of 1, followed by the
        /// load message with the file name, the base64 content and the preferred-package settings,
        /// in that order.
        /// </summary>
        private void TrySendPendingRequest()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            if (!_webViewReady || _pendingRequest is null || _webView.CoreWebView2 is null)
            {
                return;
            }

            PostMessage(new
            {
                type = "dtsx/loadProgress",
                phase = "Preparing payload...",
                message = "Sending package to viewer",
                progressValue = 1,
                progressMax = 1
            });

            PostMessage(new
            {
                type = "dtsx/load",
                fileName = _pendingRequest.FileName,
                contentBase64 = _pendingRequest.ContentBase64,
                preferredPackageEntryPath = _pendingRequest.PreferredPackageEntryPath,
                restrictToPreferredPackage = _pendingRequest.RestrictToPreferredPackage
            });
        }

        /// <summary>
        /// Serializes the anonymous object with its property names as written, such as type and
        /// contentBase64, and posts it as JSON. Nothing is sent while the browser core is null.
        /// </summary>
        private void PostMessage(object payload)
        {
            var json = JsonConvert.SerializeObject(payload);
            _webView.CoreWebView2?.PostWebMessageAsJson(json);
        }

        private void OnParentChanged(object? sender, EventArgs e)
        {
            if (!VerboseDiagnosticsEnabled)
            {
                return;
            }

            _log?.Invoke($"Embedded viewer parent changed: parent='{Parent?.GetType().FullName ?? "<null>"}', size={Size}, dock={Dock}.");
        }

        private void OnViewerSizeChanged(object? sender, EventArgs e)
        {
            if (!VerboseDiagnosticsEnabled)
            {
                return;
            }

            _log?.Invoke($"Embedded viewer host resized: size={Size}, client={ClientSize}, webviewBounds={_webView.Bounds}.");
        }

        /// <summary>
        /// Runs a page script that gathers the document state, the presence and computed styles of
        /// key elements, up to 500 characters of body text, and rounded element rectangles, then
        /// logs the result. Child counts are -1 when body or #app is missing. Failures are logged
        /// with the snapshot number and never rethrown.
        /// </summary>
        private async Task CaptureViewerSnapshotAsync(string reason)
        {
            if (_webView.CoreWebView2 is null)
            {
                return;
            }

            // Numbers snapshots from 1, and Interlocked keeps the numbers distinct even if
            // snapshots overlap.
            var snapshotId = Interlocked.Increment(ref _snapshotSequence);

            try
            {
                var rawSnapshot = await _webView.CoreWebView2.ExecuteScriptAsync(
                    """

                    (() => {
                      const body = document.body;
                      const app = document.querySelector('#app');
                      const errorUi = document.querySelector('#blazor-error-ui');
                      const hostWaiting = document.querySelector('.host-waiting');
                      const designerRoot = document.querySelector('.designer-root');
                      const designerHeader = document.querySelector('.designer-header');
                      const tabButtons = document.querySelectorAll('.tab-button').length;
                      const bodyText = (body && body.innerText ? body.innerText : '').trim().slice(0, 500);
                      const bodyStyle = body ? getComputedStyle(body) : null;
                        const rootStyle = designerRoot ? getComputedStyle(designerRoot) : null;
                      const appStyle = app ? getComputedStyle(app) : null;
                      const errorStyle = errorUi ? getComputedStyle(errorUi) : null;
                      const rect = value => value ? {
                        left: Math.round(value.left),
                        top: Math.round(value.top),
                        width: Math.round(value.width),
                        height: Math.round(value.height)
                      } : null;
                      return JSON.stringify({
                        readyState: document.readyState,
                        title: document.title,
                        location: location.href,
                        bodyChildCount: body ? body.children.length : -1,
                        appChildCount: app ? app.children.length : -1,
                        hasDesignerRoot: !!designerRoot,
                        hasDesignerHeader: !!designerHeader,
                        hasHostWaiting: !!hostWaiting,
                        hasErrorUi: !!errorUi,
                        tabButtons,
                        bodyText,
                        bodyBackground: bodyStyle ? bodyStyle.backgroundColor : null,
                        bodyColor: bodyStyle ? bodyStyle.color : null,
                        bodyOpacity: bodyStyle ? bodyStyle.opacity : null,
                        appDisplay: appStyle ? appStyle.display : null,
                        appVisibility: appStyle ? appStyle.visibility : null,
                        appOpacity: appStyle ? appStyle.opacity : null,
                        rootBackground: rootStyle ? rootStyle.backgroundColor : null,
                        rootColor: rootStyle ? rootStyle.color : null,
                        rootDisplay: rootStyle ? rootStyle.display : null,
                        rootVisibility: rootStyle ? rootStyle.visibility : null,
                        rootOpacity: rootStyle ? rootStyle.opacity : null,
                        errorDisplay: errorStyle ? errorStyle.display : null,
                        designerRootRect: rect(designerRoot ? designerRoot.getBoundingClientRect() : null),
                        headerRect: rect(designerHeader ? designerHeader.getBoundingClientRect() : null)
                      });
                    })();
                    """);

                // The script returns a JSON string, which ExecuteScriptAsync encodes a second
                // time. Deserializing to string removes one layer, and a null result falls back to
                // the raw text.
                var snapshot = JsonConvert.DeserializeObject<string>(rawSnapshot) ?? rawSnapshot;
                _log?.Invoke($"Viewer DOM snapshot #{snapshotId} ({reason}): {snapshot}");
            }
            catch (Exception ex)
            {
                _log?.Invoke($"Viewer DOM snapshot #{snapshotId} ({reason}) failed: {ex.Message}");
            }
        }
    }
}
