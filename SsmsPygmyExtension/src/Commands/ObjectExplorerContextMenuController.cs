/*
 * Adds a "View in WELRERIO Pygmy" item to the SSMS Object Explorer context menu and runs it.
 * InitializeAsync finds the Object Explorer service and its tree view by reflection, retrying
 * while SSMS is still starting, and listens for the tree's context menu being replaced. Each time
 * a menu opens, entries injected earlier are removed and the selected node is fetched through
 * whichever GetSelectedNodes overload works. The item is then added below Reports, but only when
 * the node resolves to an SSIS catalog context. Clicking it builds the payload and opens the
 * viewer, and the _isLoading flag is shared with the opening handler.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using SsmsPygmyExtension.Catalog;
using SsmsPygmyExtension.Core.Abstractions;
using SsmsPygmyExtension.Core.Models;
using SsmsPygmyExtension.Hosting;

namespace SsmsPygmyExtension.Commands;

public sealed class ObjectExplorerContextMenuController
{
    private const string MenuItemName = "Pygmy.ViewInPygmy";
    private const string MenuItemText = "View in WELRERIO Pygmy";
    private const string MenuSeparatorName = "Pygmy.ViewInPygmy.Separator";

    private readonly AsyncPackage _package;
    private readonly INodeContextResolver _nodeContextResolver;
    private readonly ISsisCatalogPayloadService _payloadService;
    private readonly IPygmyWindowLauncher _windowLauncher;
    private readonly NodeObjectAdapter _nodeAdapter;
    private readonly Action<string> _log;

    /// <summary>
    /// Cached after the first successful lookup so later retries skip GetServiceAsync.
    /// </summary>
    private object? _objectExplorerService;
    private TreeView? _treeView;
    /// <summary>
    /// The menu that currently carries the Opening handler, tracked so the handler can be moved
    /// when the tree gets a new menu.
    /// </summary>
    private ContextMenuStrip? _currentContextMenu;
    private bool _isInitialized;
    /// <summary>
    /// Set while a load runs; items injected during that time start disabled.
    /// </summary>
    private bool _isLoading;

    public ObjectExplorerContextMenuController(
        AsyncPackage package,
        INodeContextResolver nodeContextResolver,
        ISsisCatalogPayloadService payloadService,
        IPygmyWindowLauncher windowLauncher,
        NodeObjectAdapter nodeAdapter,
        Action<string> log)
    {
        _package = package ?? throw new ArgumentNullException(nameof(package));
        _nodeContextResolver = nodeContextResolver ?? throw new ArgumentNullException(nameof(nodeContextResolver));
        _payloadService = payloadService ?? throw new ArgumentNullException(nameof(payloadService));
        _windowLauncher = windowLauncher ?? throw new ArgumentNullException(nameof(windowLauncher));
        _nodeAdapter = nodeAdapter ?? throw new ArgumentNullException(nameof(nodeAdapter));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>
    /// Makes up to 15 attempts one second apart, about 14 seconds of waiting, and then gives up
    /// with only a log line and no exception; cancellation does throw. Each attempt switches back
    /// to the main thread, so the delay is free to resume on any thread.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        const int maxAttempts = 15;

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            if (await TryInitializeCoreAsync().ConfigureAwait(true))
            {
                _log("Object Explorer context-menu hook initialized.");
                return;
            }

            if (attempt < maxAttempts)
            {
                _log($"Object Explorer hook not ready yet. Retrying ({attempt}/{maxAttempts})...");
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
            }
        }

        _log("Object Explorer context-menu hook could not be initialized after retries.");
    }

    private async Task<bool> TryInitializeCoreAsync()
    {
        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

        // Calls after a success do nothing, so this path never attaches the tree event handler
        // twice.
        if (_isInitialized)
        {
            return true;
        }

        // Looked up by assembly-qualified name with throwOnError false, so a missing assembly
        // gives null and ends this attempt instead of throwing.
        var objectExplorerServiceType = Type.GetType(
            "Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer.IObjectExplorerService, SqlWorkbench.Interfaces",
            throwOnError: false);

        if (objectExplorerServiceType is null)
        {
            _log("IObjectExplorerService type was not found. SSMS Object Explorer integration is unavailable.");
            return false;
        }

        if (_objectExplorerService is null)
        {
            _objectExplorerService = await _package.GetServiceAsync(objectExplorerServiceType);
        }

        if (_objectExplorerService is null)
        {
            return false;
        }

        // IgnoreCase lets a property whose name differs only in casing match too.
        var treeProperty = _objectExplorerService.GetType().GetProperty(
            "Tree",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);

        if (treeProperty is null)
        {
            _log($"Object Explorer Tree property was not found on service type '{_objectExplorerService.GetType().FullName}'.");
            return false;
        }

        _treeView = treeProperty.GetValue(_objectExplorerService, null) as TreeView;
        if (_treeView is null)
        {
            return false;
        }

        // Removing before adding keeps exactly one subscription if this code runs again on the
        // same tree.
        _treeView.ContextMenuStripChanged -= OnTreeViewContextMenuStripChanged;
        _treeView.ContextMenuStripChanged += OnTreeViewContextMenuStripChanged;

        _isInitialized = true;
        return true;
    }

    /// <summary>
    /// Moves the Opening handler from the previously tracked menu to the tree's new one; nothing
    /// happens when the menu is unchanged or missing, and errors are logged rather than thrown into
    /// the UI event.
    /// </summary>
    private void OnTreeViewContextMenuStripChanged(object? sender, EventArgs e)
    {
        ThreadHelper.ThrowIfNotOnUIThread(nameof(OnTreeViewContextMenuStripChanged));

        try
        {
            if (_treeView?.ContextMenuStrip is null || _objectExplorerService is null)
            {
                return;
            }

            var contextMenu = _treeView.ContextMenuStrip;
            if (!ReferenceEquals(_currentContextMenu, contextMenu))
            {
                if (_currentContextMenu is not null)
                {
                    _currentContextMenu.Opening -= OnContextMenuOpening;
                }

                // The extra removal covers a menu that already carries the handler, so it still
                // fires once per opening.
                contextMenu.Opening -= OnContextMenuOpening;
                contextMenu.Opening += OnContextMenuOpening;

                _currentContextMenu = contextMenu;
            }
        }
        catch (Exception ex)
        {
            _log($"Failed to update Object Explorer context menu: {ex}");
        }
    }

    private void OnContextMenuOpening(object? sender, CancelEventArgs e)
    {
        ThreadHelper.ThrowIfNotOnUIThread(nameof(OnContextMenuOpening));

        try
        {
            if (sender is not ContextMenuStrip contextMenu || _objectExplorerService is null)
            {
                return;
            }

            // Runs before any early return, so an item left from an earlier opening never stays on
            // a node that no longer qualifies.
            RemoveInjectedMenuItems(contextMenu);

            if (!TryGetSelectedNode(_objectExplorerService, out var selectedNode) || selectedNode is null)
            {
                return;
            }

            var descriptor = _nodeAdapter.BuildDescriptor(selectedNode);
            // A failed resolution is logged only when some descriptor text contains SSIS, so other
            // nodes produce no log noise.
            if (!_nodeContextResolver.TryResolve(descriptor, out var nodeContext, out var failureReason) || nodeContext is null)
            {
                if (ContainsSsisToken(descriptor))
                {
                    _log($"Pygmy node-context resolution failed. reason='{failureReason}' urn='{descriptor.UrnPath}' nav='{descriptor.NavigationContext}' inv='{descriptor.InvariantName}'.");
                }

                return;
            }

            // The Tag keeps the context and node captured at this opening, so a click works on
            // them even if the selection changes later; during a load the item is created
            // disabled.
            var menuItem = new ToolStripMenuItem(MenuItemText)
            {
                Name = MenuItemName,
                Tag = new MenuCommandState(nodeContext, selectedNode),
                Enabled = !_isLoading
            };

            menuItem.Click += OnViewInPygmyMenuItemClick;
            InsertBelowReports(contextMenu, menuItem);
        }
        catch (Exception ex)
        {
            _log($"Failed to update Object Explorer context menu on opening: {ex}");
        }
    }

    /// <summary>
    /// Starts the async work without awaiting it; FileAndForget passes a failure to the callback,
    /// which logs it.
    /// </summary>
    private void OnViewInPygmyMenuItemClick(object? sender, EventArgs e)
    {
        if (sender is not ToolStripMenuItem menuItem)
        {
            return;
        }

        VsTaskLibraryHelper.FileAndForget(
            OnViewInPygmyClickedAsync(menuItem),
            "SsmsPygmyExtension/ViewInPygmy",
            "Failed to open the selected node in the Pygmy viewer.",
            exception =>
            {
                _log($"View in Pygmy failed: {exception}");
                return false;
            });
    }

    /// <summary>
    /// Stays on the main thread throughout; the request is built and the window opened without
    /// cancellation, and a failure is logged and shown in a message box rather than rethrown.
    /// </summary>
    private async Task OnViewInPygmyClickedAsync(ToolStripMenuItem menuItem)
    {
        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

        if (menuItem.Tag is not MenuCommandState commandState)
        {
            return;
        }

        // The item is disabled while loading, and items injected by later openings start disabled,
        // so repeated clicks cannot start a second load; the finally block always restores it and
        // the cursor.
        menuItem.Enabled = false;
        _isLoading = true;
        Cursor.Current = Cursors.WaitCursor;

        try
        {
            _log($"Building payload for {commandState.NodeContext.NodeKind} node '{commandState.NodeContext.ProjectName}'.");

            var viewerRequest = await _payloadService
                .BuildViewerLoadRequestAsync(commandState.NodeContext, commandState.SelectedNode, CancellationToken.None)
                .ConfigureAwait(true);

            await _windowLauncher.OpenAsync(viewerRequest, CancellationToken.None).ConfigureAwait(true);
            _log("Pygmy viewer window opened.");
        }
        catch (Exception ex)
        {
            _log($"View in Pygmy failed: {ex}");
            MessageBox.Show(ex.Message, "WELRERIO Pygmy", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor.Current = Cursors.Default;
            menuItem.Enabled = true;
            _isLoading = false;
        }
    }

    private static bool ContainsSsisToken(NodeDescriptor descriptor)
    {
        return ContainsSsis(descriptor.NavigationContext)
               || ContainsSsis(descriptor.UrnPath)
               || ContainsSsis(descriptor.InvariantName)
               || ContainsSsis(descriptor.Context);
    }

    /// <summary>
    /// Places a separator and then the item right after the first item whose text is Reports,
    /// compared case-insensitively; with Reports at index 4 the separator lands at 5 and the item
    /// at 6, and without Reports both go to the end.
    /// </summary>
    private static void InsertBelowReports(ContextMenuStrip contextMenu, ToolStripMenuItem menuItem)
    {
        var reportsIndex = -1;
        for (var index = 0; index < contextMenu.Items.Count; index++)
        {
            if (contextMenu.Items[index] is ToolStripMenuItem item &&
                string.Equals(item.Text, "Reports", StringComparison.OrdinalIgnoreCase))
            {
                reportsIndex = index;
                break;
            }
        }

        var separator = new ToolStripSeparator
        {
            Name = MenuSeparatorName
        };

        if (reportsIndex >= 0)
        {
            contextMenu.Items.Insert(reportsIndex + 1, separator);
            contextMenu.Items.Insert(reportsIndex + 2, menuItem);
            return;
        }

        contextMenu.Items.Add(separator);
        contextMenu.Items.Add(menuItem);
    }

    /// <summary>
    /// Finds the injected entries through the item collection's name lookup, which gives null when
    /// absent, then removes and disposes each so reopening the menu does not stack copies.
    /// </summary>
    private static void RemoveInjectedMenuItems(ContextMenuStrip contextMenu)
    {
        var existingMenuItem = contextMenu.Items[MenuItemName];
        if (existingMenuItem is not null)
        {
            contextMenu.Items.Remove(existingMenuItem);
            existingMenuItem.Dispose();
        }

        var existingMenuSeparator = contextMenu.Items[MenuSeparatorName];
        if (existingMenuSeparator is not null)
        {
            contextMenu.Items.Remove(existingMenuSeparator);
            existingMenuSeparator.Dispose();
        }
    }

    /// <summary>
    /// Tries each instance method named exactly GetSelectedNodes, in reflection order, and stops at
    /// the first call that yields a node; overloads that cannot be called or that return nothing
    /// are skipped.
    /// </summary>
    private static bool TryGetSelectedNode(object objectExplorerService, out object? selectedNode)
    {
        selectedNode = null;

        var methods = objectExplorerService.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        foreach (var method in methods)
        {
            if (!string.Equals(method.Name, "GetSelectedNodes", StringComparison.Ordinal))
            {
                continue;
            }

            if (!TryInvokeGetSelectedNodes(objectExplorerService, method, out selectedNode))
            {
                continue;
            }

            if (selectedNode is not null)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// False if the arguments cannot be built or the call throws; otherwise the node is looked for
    /// in the return value and then in the argument array.
    /// </summary>
    private static bool TryInvokeGetSelectedNodes(object objectExplorerService, MethodInfo method, out object? selectedNode)
    {
        selectedNode = null;

        object?[] invocationArgs;
        try
        {
            invocationArgs = BuildInvocationArguments(method.GetParameters());
        }
        catch
        {
            return false;
        }

        object? returnValue;
        try
        {
            returnValue = method.Invoke(objectExplorerService, invocationArgs);
        }
        catch
        {
            return false;
        }

        // Reflection writes out and ref results back into invocationArgs, which is why the
        // arguments are searched after the return value.
        return TryExtractSelectedNode(returnValue, invocationArgs, out selectedNode);
    }

    /// <summary>
    /// Supplies a placeholder for each parameter: IntPtr.Zero, a boxed int 0 for integer types,
    /// false, the first enum value, a default instance for other value types, and null for
    /// reference types. By-ref parameters use their element type, so an out int gets 0 and an out
    /// object[] gets null.
    /// </summary>
    private static object?[] BuildInvocationArguments(ParameterInfo[] parameters)
    {
        var invocationArgs = new object?[parameters.Length];

        for (var index = 0; index < parameters.Length; index++)
        {
            var parameterType = parameters[index].ParameterType;
            if (parameterType.IsByRef)
            {
                parameterType = parameterType.GetElementType() ?? typeof(object);
            }

            if (parameterType == typeof(IntPtr))
            {
                invocationArgs[index] = IntPtr.Zero;
            }
            else if (parameterType == typeof(int) || parameterType == typeof(uint) || parameterType == typeof(long)
                     || parameterType == typeof(ulong) || parameterType == typeof(short) || parameterType == typeof(ushort)
                     || parameterType == typeof(byte) || parameterType == typeof(sbyte))
            {
                invocationArgs[index] = 0;
            }
            else if (parameterType == typeof(bool))
            {
                invocationArgs[index] = false;
            }
            else if (parameterType.IsEnum)
            {
                var values = Enum.GetValues(parameterType);
                // An enum with no members falls back to its default value, zero.
                invocationArgs[index] = values.Length > 0 ? values.GetValue(0) : Activator.CreateInstance(parameterType);
            }
            else
            {
                invocationArgs[index] = parameterType.IsValueType ? Activator.CreateInstance(parameterType) : null;
            }
        }

        return invocationArgs;
    }

    private static bool TryExtractSelectedNode(object? returnValue, object?[] invocationArgs, out object? selectedNode)
    {
        selectedNode = null;

        if (TryGetFirstNodeFromCandidate(returnValue, out selectedNode))
        {
            return true;
        }

        foreach (var argument in invocationArgs)
        {
            if (TryGetFirstNodeFromCandidate(argument, out selectedNode))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Accepts the first non-null element of an array or other sequence, or the candidate itself
    /// when it is a single object; null, strings, primitives and IntPtr are rejected. A call that
    /// returns a count of 1 and fills an out array is skipped on the count and takes the array's
    /// first item.
    /// </summary>
    private static bool TryGetFirstNodeFromCandidate(object? candidate, out object? selectedNode)
    {
        selectedNode = null;

        if (candidate is null)
        {
            return false;
        }

        // Strings are rejected here because they would otherwise pass the IEnumerable test below
        // and yield a char.
        if (candidate is string)
        {
            return false;
        }

        if (candidate is Array candidateArray)
        {
            for (var index = 0; index < candidateArray.Length; index++)
            {
                var item = candidateArray.GetValue(index);
                if (item is not null)
                {
                    selectedNode = item;
                    return true;
                }
            }

            return false;
        }

        if (candidate is System.Collections.IEnumerable enumerable)
        {
            foreach (var item in enumerable)
            {
                if (item is not null)
                {
                    selectedNode = item;
                    return true;
                }
            }

            return false;
        }

        // Keeps numeric results such as a count or a handle from being taken as the node.
        if (candidate.GetType().IsPrimitive || candidate is IntPtr)
        {
            return false;
        }

        selectedNode = candidate;
        return true;
    }

    /// <summary>
    /// A case-insensitive substring test; null or blank input gives false.
    /// </summary>
    internal static bool ContainsSsis(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return value.IndexOf("SSIS", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Per-injection state stored in the menu item's Tag.
    /// </summary>
    private sealed class MenuCommandState
    {
        public MenuCommandState(SsisCatalogNodeContext nodeContext, object selectedNode)
        {
            NodeContext = nodeContext;
            SelectedNode = selectedNode;
        }

        public SsisCatalogNodeContext NodeContext { get; }
        public object SelectedNode { get; }
    }
}
