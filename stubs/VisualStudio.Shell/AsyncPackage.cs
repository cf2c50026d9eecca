// Stand-in for the Visual Studio shell's AsyncPackage and the host entry that loads it.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.VisualStudio.Shell;

/// <summary>
/// The host sites the package with its services and runs its initialization; services, option
/// pages and tool windows are then served from what the host handed in.
/// </summary>
public abstract class AsyncPackage
{
    private readonly Dictionary<Type, DialogPage> _dialogPages = new();
    private readonly Dictionary<(Type Type, int Id), ToolWindowPane> _toolWindows = new();
    private IServiceProvider? _serviceProvider;

    /// <summary>
    /// The host's side, as Visual Studio loads a package: on the host's UI thread, site the package
    /// with the host's services, then run its initialization.
    /// </summary>
    public Task LoadAsync(IServiceProvider serviceProvider, CancellationToken cancellationToken)
    {
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        ThreadHelper.InitializeOnUIThread();
        return InitializeAsync(cancellationToken, null);
    }

    protected virtual Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData>? progress)
    {
        return Task.CompletedTask;
    }

    public Task<object?> GetServiceAsync(Type serviceType)
    {
        return Task.FromResult(_serviceProvider?.GetService(serviceType));
    }

    /// <summary>
    /// One page per type for the package's lifetime, so a setting changed on it stays.
    /// </summary>
    protected DialogPage GetDialogPage(Type dialogPageType)
    {
        if (!_dialogPages.TryGetValue(dialogPageType, out var page))
        {
            page = (DialogPage)Activator.CreateInstance(dialogPageType);
            _dialogPages[dialogPageType] = page;
        }

        return page;
    }

    /// <summary>
    /// Returns the window for the type and id, creating it from its type when asked to, as Visual
    /// Studio does; a constructor's failure is thrown as it is.
    /// </summary>
    public async Task<ToolWindowPane?> ShowToolWindowAsync(Type toolWindowType, int id, bool create, CancellationToken cancellationToken)
    {
        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
        if (_toolWindows.TryGetValue((toolWindowType, id), out var existing) || !create)
        {
            return existing;
        }

        ToolWindowPane pane;
        try
        {
            pane = (ToolWindowPane)Activator.CreateInstance(toolWindowType);
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }

        _toolWindows[(toolWindowType, id)] = pane;
        return pane;
    }
}

public class ServiceProgressData
{
}
