/*
 * A package that loads in the background, registers the options page and the multi-instance viewer
 * window, and sets up the context menu controller at startup. InitializeAsync creates the output
 * pane first, so Log can write during the rest of setup. It then builds the node adapter shared by
 * the catalog service and the controller, plus a launcher that reads the reuse option on each
 * call. Each component receives Log, which must run on the UI thread.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using SsmsPygmyExtension.Catalog;
using SsmsPygmyExtension.Commands;
using SsmsPygmyExtension.Core.Services;
using SsmsPygmyExtension.Hosting;
using SsmsPygmyExtension.Options;

namespace SsmsPygmyExtension
{
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [ProvideAutoLoad(UIContextGuids80.NoSolution, PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideAutoLoad("d114938f-591c-46cf-a785-500a82d97410", PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideOptionPage(typeof(PygmyOptionsPage), "WELRERIO Pygmy", "General", 0, 0, true)]
    [ProvideToolWindow(typeof(PygmyToolWindow), MultiInstances = true)]
    [Guid("B733D11F-DB46-439F-AEFA-74BBF6955090")]
    public sealed class SsmsPygmyExtensionPackage : AsyncPackage
    {
        private static readonly Guid OutputPaneGuid = new Guid("62981A34-61F4-418C-870B-1C9D37FC28BD");
        private IVsOutputWindowPane? _outputPane;
        private ObjectExplorerContextMenuController? _menuController;

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData>? progress)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            await InitializeOutputPaneAsync();

            var nodeObjectAdapter = new NodeObjectAdapter();
            var catalogService = new SsisCatalogPayloadService(nodeObjectAdapter, Log);
            var launcher = new PygmyWindowLauncher(this, GetWindowReuseMode, Log);

            _menuController = new ObjectExplorerContextMenuController(
                this,
                new SsisCatalogNodeContextResolver(),
                catalogService,
                launcher,
                nodeObjectAdapter,
                Log);

            await _menuController.InitializeAsync(cancellationToken);

            Log("SsmsPygmyExtension initialized.");
        }

        internal PygmyWindowReuseMode GetWindowReuseMode()
        {
            // Read fresh on each call, so a changed option takes effect at the next window open.
            return ((PygmyOptionsPage)GetDialogPage(typeof(PygmyOptionsPage))).WindowReuseMode;
        }

        private async Task InitializeOutputPaneAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            if (await GetServiceAsync(typeof(SVsOutputWindow)) is not IVsOutputWindow outputWindow)
            {
                return;
            }

            var paneGuid = OutputPaneGuid;
            // The two 1 arguments make the pane visible at first and clear it when the solution
            // closes. If the output window service is missing, no pane is made and Log writes
            // nothing.
            outputWindow.CreatePane(ref paneGuid, "WELRERIO Pygmy", 1, 1);
            outputWindow.GetPane(ref paneGuid, out _outputPane);
        }

        private void Log(string message)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Log));
            // Each line gets a local HH:mm:ss prefix, as in "[14:05:09] message", and ends with a
            // newline.
            _outputPane?.OutputStringThreadSafe($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
        }
    }
}
