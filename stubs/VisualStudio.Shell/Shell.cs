// Stand-in for the Visual Studio shell API: the windows, pages, threading and task helpers that the
// package calls.
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;

namespace Microsoft.VisualStudio.Shell;

public class DialogPage : Component
{
}

public class ToolWindowPane
{
    public ToolWindowPane(IServiceProvider? provider)
    {
    }

    public string Caption { get; set; } = string.Empty;

    public object? Content { get; set; }

    public object Frame { get; } = new WindowFrame();

    /// <summary>
    /// The host has no window system here, so showing a frame has nothing more to do.
    /// </summary>
    private sealed class WindowFrame : IVsWindowFrame
    {
        public int Show()
        {
            return 0;
        }
    }
}

/// <summary>
/// The main-thread factory of the real Microsoft.VisualStudio.Threading, bound to the host's UI
/// thread when the host loads a package.
/// </summary>
public static class ThreadHelper
{
    private static JoinableTaskContext? _context;

    public static JoinableTaskFactory JoinableTaskFactory =>
        (_context ?? throw new InvalidOperationException("No package has been loaded on the host's UI thread yet.")).Factory;

    public static void ThrowIfNotOnUIThread([CallerMemberName] string callerMemberName = "")
    {
        if (_context?.IsOnMainThread != true)
        {
            throw new InvalidOperationException($"{callerMemberName} must be called on the UI thread.");
        }
    }

    internal static void InitializeOnUIThread()
    {
        _context ??= new JoinableTaskContext(Thread.CurrentThread, SynchronizationContext.Current);
    }
}

public static class VsTaskLibraryHelper
{
    /// <summary>
    /// Lets the task run on its own; a fault is handed to the filter.
    /// </summary>
    public static void FileAndForget(this Task task, string faultEventName, string? faultDescription = null, Func<Exception, bool>? fileOnlyIf = null)
    {
        task.ContinueWith(
            faulted => fileOnlyIf?.Invoke(faulted.Exception!.InnerException ?? faulted.Exception),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }
}

public static class UIContextGuids80
{
    public const string NoSolution = "adfc4e64-0397-11d1-9f4e-00a0c911004f";
}

[Flags]
public enum PackageAutoLoadFlags
{
    BackgroundLoad = 2
}

/// <summary>
/// The registration attributes below are read by the VSIX build on Windows, not by this host.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class PackageRegistrationAttribute : Attribute
{
    public bool UseManagedResourcesOnly { get; set; }

    public bool AllowsBackgroundLoading { get; set; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class ProvideAutoLoadAttribute : Attribute
{
    public ProvideAutoLoadAttribute(string cmdUiContextGuid, PackageAutoLoadFlags flags)
    {
    }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class ProvideOptionPageAttribute : Attribute
{
    public ProvideOptionPageAttribute(Type pageType, string categoryName, string pageName, short categoryResourceID, short pageNameResourceID, bool supportsAutomation)
    {
    }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class ProvideToolWindowAttribute : Attribute
{
    public ProvideToolWindowAttribute(Type toolType)
    {
    }

    public bool MultiInstances { get; set; }
}
