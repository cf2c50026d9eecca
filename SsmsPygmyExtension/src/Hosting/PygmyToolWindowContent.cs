/*
 * A WPF wrapper that lets the tool-window pane show the WinForms viewer control: a stretched Grid
 * holds a WindowsFormsHost, and the host holds the viewer. Logger and load calls are forwarded to
 * the viewer. The wrapper keeps its own copy of the logger only for layout diagnostics. These run
 * on Loaded and SizeChanged and write nothing unless the diagnostics variable is set.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using SsmsPygmyExtension.Interop;

namespace SsmsPygmyExtension.Hosting
{
    public sealed class PygmyToolWindowContent : UserControl
    {
        private const string VerboseDiagnosticsEnvironmentVariable = "PYGMY_SSMS_VERBOSE_DIAGNOSTICS";
        /// <summary>
        /// Read once, when the type is first used, and only the exact string "1" turns diagnostics
        /// on. Changing the variable later has no effect until the process restarts.
        /// </summary>
        private static readonly bool VerboseDiagnosticsEnabled =
            string.Equals(Environment.GetEnvironmentVariable(VerboseDiagnosticsEnvironmentVariable), "1", StringComparison.Ordinal);

        private readonly PygmyViewerControl _viewerControl;
        private readonly WindowsFormsHost _formsHost;
        private Action<string>? _log;

        public PygmyToolWindowContent()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;

            _viewerControl = new PygmyViewerControl();
            _formsHost = new WindowsFormsHost
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Child = _viewerControl
            };

            var root = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            root.Children.Add(_formsHost);
            Content = root;

            Loaded += OnLoaded;
            SizeChanged += OnSizeChanged;
        }

        /// <summary>
        /// The viewer logs nothing until this is called. The wrapper and the viewer keep the same
        /// delegate, and passing null turns logging off for both.
        /// </summary>
        public void SetLogger(Action<string>? log)
        {
            _log = log;
            _viewerControl.SetLogger(log);
        }

        public Task LoadAsync(ViewerLoadRequest request, CancellationToken cancellationToken)
        {
            return _viewerControl.LoadAsync(request, cancellationToken);
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            if (!VerboseDiagnosticsEnabled)
            {
                return;
            }

            _log?.Invoke(
                $"WPF tool-window content loaded: actualSize={ActualWidth:0.##}x{ActualHeight:0.##}, " +
                $"formsHost={_formsHost.ActualWidth:0.##}x{_formsHost.ActualHeight:0.##}.");
        }

        private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            if (!VerboseDiagnosticsEnabled)
            {
                return;
            }

            // The "0.##" format prints 812.5 as 812.5 and 800 as 800. The child size is the
            // WinForms control's Width and Height, which may differ from the WPF
            // device-independent sizes.
            _log?.Invoke(
                $"WPF tool-window content resized: actualSize={ActualWidth:0.##}x{ActualHeight:0.##}, " +
                $"formsHost={_formsHost.ActualWidth:0.##}x{_formsHost.ActualHeight:0.##}, child={_viewerControl.Width}x{_viewerControl.Height}.");
        }
    }
}
