/*
 * Opens or reuses a viewer tool window and loads a request into it. A window is identified by its
 * integer instance id. Requests that map to the same key get the same id, and so the same window,
 * for the life of the process, because the key table is static and shared by every launcher.
 * OpenAsync sets the caption and logger, waits for the load to finish, and then shows the frame.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using SsmsPygmyExtension.Interop;
using SsmsPygmyExtension.Options;

namespace SsmsPygmyExtension.Hosting
{
    public sealed class PygmyWindowLauncher : IPygmyWindowLauncher
    {
        /// <summary>
        /// Guarded by a lock on itself. Entries are never removed, so a key keeps its id once one
        /// is assigned.
        /// </summary>
        private static readonly Dictionary<string, int> WindowIdsByKey = new Dictionary<string, int>(StringComparer.Ordinal);
        private static int _nextWindowId;
        private readonly AsyncPackage _package;
        private readonly Func<PygmyWindowReuseMode> _getWindowReuseMode;
        private readonly Action<string>? _log;

        public PygmyWindowLauncher(AsyncPackage package, Func<PygmyWindowReuseMode> getWindowReuseMode, Action<string>? log = null)
        {
            _package = package ?? throw new ArgumentNullException(nameof(package));
            _getWindowReuseMode = getWindowReuseMode ?? throw new ArgumentNullException(nameof(getWindowReuseMode));
            _log = log;
        }

        public async Task OpenAsync(ViewerLoadRequest request, CancellationToken cancellationToken)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            var reuseMode = _getWindowReuseMode();
            var windowId = GetOrCreateWindowId(request, reuseMode);
            // Passing true makes the shell create the window when no instance with this id exists
            // yet.
            var toolWindow = await _package.ShowToolWindowAsync(typeof(PygmyToolWindow), windowId, true, cancellationToken);

            var frame = toolWindow?.Frame as IVsWindowFrame;
            if (frame is null)
            {
                throw new InvalidOperationException("Failed to create Pygmy tool window instance.");
            }

            if (toolWindow is not PygmyToolWindow pygmyToolWindow)
            {
                throw new InvalidOperationException("Tool window instance type mismatch.");
            }

            pygmyToolWindow.Caption = request.WindowTitle;
            pygmyToolWindow.SetLogger(_log);
            await pygmyToolWindow.LoadAsync(request, cancellationToken);
            ErrorHandler.ThrowOnFailure(frame.Show());
        }

        private static int GetOrCreateWindowId(ViewerLoadRequest request, PygmyWindowReuseMode reuseMode)
        {
            // In SingleWindow mode every request maps to "single"; in any other mode the request's
            // WindowReuseKey is used. Example: the keys "pkgA", "pkgB" and "pkgA" get ids 1, 2 and
            // 1, since ids count up from 1.
            var key = reuseMode != PygmyWindowReuseMode.SingleWindow
                ? request.WindowReuseKey ?? "single"
                : "single";

            lock (WindowIdsByKey)
            {
                if (WindowIdsByKey.TryGetValue(key, out var existing))
                {
                    return existing;
                }

                var created = Interlocked.Increment(ref _nextWindowId);
                WindowIdsByKey[key] = created;
                return created;
            }
        }
    }
}
