/*
 * Hosts the extension package on a real WinForms UI thread, the way SSMS would. LoadedPackageHost
 * acts as its own service provider, output window, output pane and Object Explorer service, so
 * every lookup the package makes through GetService comes back to this object. The constructor
 * starts an STA thread that runs a form holding the tree; the form's Load handler loads the
 * package and completes _loaded with the form or the exception. OnUIThread blocks on that result,
 * so every call waits for loading and rethrows any load failure. The test class shares one host
 * through IClassFixture. It checks the lines written to the pane and which context-menu items
 * appear for catalog and non-catalog nodes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using Microsoft.VisualStudio.Shell.Interop;
using Xunit;
using SsmsNode = SsmsPygmyExtension.Tests.SsisCatalogPayloadServiceTests.SsmsNode;

namespace SsmsPygmyExtension.Tests;

/// <summary>
/// Plays the host's part: a UI thread with an Object Explorer tree and an output window, on which
/// the package is loaded once, as SSMS loads it.
/// </summary>
public sealed class LoadedPackageHost : IDisposable, IServiceProvider, IVsOutputWindow, IVsOutputWindowPane, IObjectExplorerService
{
    private readonly Dictionary<Type, object> _services;
    private readonly Thread _uiThread;
    private readonly TaskCompletionSource<Form> _loaded = new();

    public LoadedPackageHost()
    {
        // Only these two service types are registered; GetService returns null for any other type.
        _services = new() { [typeof(SVsOutputWindow)] = this, [typeof(IObjectExplorerService)] = this };
        _uiThread = new Thread(() =>
        {
            var form = new Form();
            // The tree is on the form before the package loads, so it already exists when the
            // package starts.
            form.Controls.Add(Tree);
            form.Load += async (_, _) =>
            {
                try
                {
                    // Loading runs inside the Load handler on the UI thread, and any exception
                    // goes into _loaded instead of escaping the handler.
                    await new SsmsPygmyExtensionPackage().LoadAsync(this, CancellationToken.None);
                    _loaded.SetResult(form);
                }
                catch (Exception ex)
                {
                    _loaded.SetException(ex);
                }
            };
            Application.Run(form);
        });
        // WinForms needs a single-threaded apartment, so this must be set before Start.
        _uiThread.SetApartmentState(ApartmentState.STA);
        _uiThread.Start();
    }

    public TreeView Tree { get; } = new();

    public List<string> PaneLines { get; } = new();

    /// <summary>
    /// BeginInvoke, since Mono's Invoke from another thread runs the delegate on the caller's thread.
    /// </summary>
    public T OnUIThread<T>(Func<T> action)
    {
        // GetResult blocks until loading finishes and rethrows the load exception if there was
        // one.
        var form = _loaded.Task.GetAwaiter().GetResult();
        // EndInvoke waits for the delegate and returns its result as object, which is cast back to
        // T.
        return (T)form.EndInvoke(form.BeginInvoke(action));
    }

    public void Dispose()
    {
        // ExitThread ends Application.Run on the UI thread, and Join then waits for that thread to
        // finish.
        OnUIThread(() => { Application.ExitThread(); return 0; });
        _uiThread.Join();
    }

    public object? GetService(Type serviceType) => _services.TryGetValue(serviceType, out var service) ? service : null;

    /// <summary>
    /// Returns 0 without creating anything, so every pane request succeeds.
    /// </summary>
    public int CreatePane(ref Guid rguidPane, string pszPaneName, int fInitVisible, int fClearWithSolution) => 0;

    public int GetPane(ref Guid rguidPane, out IVsOutputWindowPane ppPane)
    {
        // Every pane GUID maps to this host, so all output collects in PaneLines.
        ppPane = this;
        return 0;
    }

    public int OutputStringThreadSafe(string pszOutputString)
    {
        // The lock guards the list against writes from any thread.
        lock (PaneLines)
        {
            PaneLines.Add(pszOutputString);
        }

        return 0;
    }

    public void GetSelectedNodes(out int count, out object[] nodes)
    {
        // The selected tree node's Tag stands for the SSMS node; with nothing selected, an empty
        // array is returned.
        nodes = Tree.SelectedNode?.Tag is { } node ? [node] : [];
        count = nodes.Length;
    }
}

public sealed class SsmsPygmyExtensionPackageTests(LoadedPackageHost host) : IClassFixture<LoadedPackageHost>
{
    private const string CatalogUrn = "Server[@Name='SRV01']/IntegrationServices[@Name='SRV01']/Catalog[@Name='SSISDB']";

    [Fact]
    public void LoadingWritesInitializedAndHookLinesToItsPane()
    {
        // The pane lines are read on the UI thread, after loading has completed.
        var lines = host.OnUIThread(() => string.Join("", host.PaneLines));

        Assert.Contains("Object Explorer context-menu hook initialized.", lines);
        Assert.Contains("SsmsPygmyExtension initialized.", lines);
    }

    [Fact]
    public void ContextMenuGetsTheItemRightAfterReportsOnlyForCatalogNodes()
    {
        // The menu is opened twice, but the expected list holds the new item and one empty-text
        // item just once, after Reports.
        var package = Open(CatalogUrn + "/CatalogFolder[@Name='Finance']/ProjectInfo[@Name='Etl']/PackageInfo[@Name='Load.dtsx']", times: 2);
        Assert.Equal(["Refresh", "Reports", "", "View in WELRERIO Pygmy", "Properties"], package);

        // A non-catalog node leaves the three original items unchanged.
        var database = Open("Server[@Name='SRV01']/Database[@Name='Sales']", times: 1);
        Assert.Equal(["Refresh", "Reports", "Properties"], database);
    }

    /// <summary>
    /// Selects a node, gives the tree a new SSMS-like menu and opens it the given number of times.
    /// </summary>
    private string[] Open(string urnPath, int times)
    {
        return host.OnUIThread(() =>
        {
            // A single fresh node is selected and tagged so that GetSelectedNodes returns exactly
            // that node.
            host.Tree.Nodes.Clear();
            host.Tree.SelectedNode = host.Tree.Nodes.Add(urnPath);
            host.Tree.SelectedNode.Tag = new SsmsNode { UrnPath = urnPath };
            // A new menu for each call means no items carry over from an earlier test.
            var menu = new ContextMenuStrip();
            menu.Items.AddRange([new ToolStripMenuItem("Refresh"), new ToolStripMenuItem("Reports"), new ToolStripMenuItem("Properties")]);
            host.Tree.ContextMenuStrip = menu;
            for (var opening = 0; opening < times; opening++)
            {
                // Each Show and Close pair counts as one opening of the menu.
                menu.Show(host.Tree, Point.Empty);
                menu.Close();
            }

            // Item texts are read after all openings, so any items added more than once would show
            // up here.
            return menu.Items.Cast<ToolStripItem>().Select(item => item.Text).ToArray();
        });
    }
}
