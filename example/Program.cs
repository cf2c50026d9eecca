// Example host: plays SSMS's part and no more. An Object Explorer tree whose nodes carry what SSMS
// nodes carry, the Object Explorer service, an output window writing to standard output, and
// SsmsPygmyExtensionPackage loaded through the Visual Studio shell stand-in.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using Microsoft.VisualStudio.Shell.Interop;

namespace SsmsPygmyExtension.Example;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 14330;
        Application.Run(new ObjectExplorerWindow($"Data Source=127.0.0.1,{port};User ID=example;Password=example;Encrypt=False"));
    }
}

/// <summary>
/// The form doubles as the service provider handed to the package, so the package reaches the tree
/// and the output window only through GetService.
/// </summary>
internal sealed class ObjectExplorerWindow : Form, IServiceProvider
{
    private readonly Dictionary<Type, object> _services;
    private readonly TreeView _tree = new() { Dock = DockStyle.Fill };

    public ObjectExplorerWindow(string connectionString)
    {
        Text = "Object Explorer (example host)";
        Width = 420;
        Height = 480;
        Controls.Add(_tree);
        // Both services are built after the tree is added, and the Object Explorer service holds
        // this same TreeView, so its selection is the form's selection.
        _services = new()
        {
            [typeof(SVsOutputWindow)] = new OutputWindow(),
            [typeof(IObjectExplorerService)] = new ObjectExplorerService(_tree)
        };

        const string server = "Server[@Name='localhost']";
        // Each path extends its parent's, so Load.dtsx ends with
        // "/Catalog[@Name='SSISDB']/CatalogFolder[@Name='Finance']/ProjectInfo[@Name='Etl']/PackageInfo[@Name='Load.dtsx']".
        const string catalog = server + "/IntegrationServices[@Name='localhost']/Catalog[@Name='SSISDB']";
        const string project = catalog + "/CatalogFolder[@Name='Finance']/ProjectInfo[@Name='Etl']";
        var root = Add(_tree.Nodes, "localhost (SSISDB stand-in)", server, connectionString);
        // The Databases folder node reuses the server path; only the Sales node below it has a
        // Database path.
        Add(Add(root.Nodes, "Databases", server, connectionString).Nodes, "Sales", server + "/Database[@Name='Sales']", connectionString);
        var catalogs = Add(root.Nodes, "Integration Services Catalogs", server + "/IntegrationServices[@Name='localhost']", connectionString);
        var folder = Add(Add(catalogs.Nodes, "SSISDB", catalog, connectionString).Nodes, "Finance", catalog + "/CatalogFolder[@Name='Finance']", connectionString);
        var etl = Add(folder.Nodes, "Etl", project, connectionString);
        Add(etl.Nodes, "Load.dtsx", project + "/PackageInfo[@Name='Load.dtsx']", connectionString);
        Add(etl.Nodes, "Extract.dtsx", project + "/PackageInfo[@Name='Extract.dtsx']", connectionString);
        _tree.ExpandAll();

        // As in SSMS, a right-click selects the node and the tree gets a new context menu.
        _tree.MouseDown += (_, e) =>
        {
            // Left and middle clicks, and right clicks on empty space, leave the selection and the
            // menu as they are.
            if (e.Button != MouseButtons.Right || _tree.GetNodeAt(e.Location) is not { } node)
            {
                return;
            }

            _tree.SelectedNode = node;
            // The four items have no click handlers, so choosing one does nothing here.
            var menu = new ContextMenuStrip();
            foreach (var text in new[] { "New Query", "Reports", "Refresh", "Properties" })
            {
                menu.Items.Add(text);
            }

            _tree.ContextMenuStrip = menu;
        };

        // Loading waits until the form is shown, so LoadAsync runs on the UI thread with the
        // Windows Forms synchronization context current; this async handler catches any failure
        // and writes it to standard error.
        Shown += async (_, _) =>
        {
            try
            {
                await new SsmsPygmyExtensionPackage().LoadAsync(this, CancellationToken.None);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Loading the package failed: {ex}");
            }
        };
    }

    /// <summary>
    /// An unregistered service type gives null rather than throwing.
    /// </summary>
    object? IServiceProvider.GetService(Type serviceType) => _services.TryGetValue(serviceType, out var service) ? service : null;

    private static TreeNode Add(TreeNodeCollection nodes, string text, string urnPath, string connectionString)
    {
        var node = nodes.Add(text);
        // Every node gets its own NodeConnection over the same connection string; GetSelectedNodes
        // hands out this Tag object.
        node.Tag = new ObjectExplorerNode(urnPath, new NodeConnection(connectionString));
        return node;
    }
}

/// <summary>
/// What an SSMS node carries: its UrnPath, and its live connection on a nested object.
/// </summary>
internal sealed class ObjectExplorerNode(string urnPath, NodeConnection connection)
{
    public string UrnPath { get; } = urnPath;

    public NodeConnection Connection { get; } = connection;
}

internal sealed class NodeConnection(string connectionString)
{
    public string ConnectionString { get; } = connectionString;
}

internal sealed class ObjectExplorerService(TreeView tree) : IObjectExplorerService
{
    public TreeView Tree { get; } = tree;

    public void GetSelectedNodes(out int count, out object[] nodes)
    {
        // No selection, or a node without a Tag, gives an empty array and a count of 0; otherwise
        // exactly one node.
        nodes = Tree.SelectedNode?.Tag is { } node ? [node] : [];
        count = nodes.Length;
    }
}

internal sealed class OutputWindow : IVsOutputWindow
{
    private readonly Dictionary<Guid, IVsOutputWindowPane> _panes = new();

    public int CreatePane(ref Guid rguidPane, string pszPaneName, int fInitVisible, int fClearWithSolution)
    {
        // Creating a pane again with the same GUID replaces it; the visibility and clear flags are
        // ignored.
        _panes[rguidPane] = new Pane(pszPaneName);
        return 0;
    }

    public int GetPane(ref Guid rguidPane, out IVsOutputWindowPane ppPane)
    {
        var found = _panes.TryGetValue(rguidPane, out ppPane!);
        // A GUID never created gives E_FAIL with ppPane null, which ErrorHandler.ThrowOnFailure
        // turns into an exception.
        return found ? 0 : unchecked((int)0x80004005);
    }

    private sealed class Pane(string name) : IVsOutputWindowPane
    {
        public int OutputStringThreadSafe(string pszOutputString)
        {
            // No newline is added, so the caller's text must carry its own line ends.
            Console.Write($"[{name}] {pszOutputString}");
            return 0;
        }
    }
}
