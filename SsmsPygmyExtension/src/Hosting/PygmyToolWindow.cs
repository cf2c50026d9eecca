/*
 * A tool-window pane, registered under a fixed GUID, whose WPF content hosts the embedded viewer.
 * The launcher sets its caption, then this pane passes the logger and each load request straight
 * through to that content, which holds all the viewer state.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using SsmsPygmyExtension.Interop;

namespace SsmsPygmyExtension.Hosting
{
    [Guid("7D4696F4-03EA-4477-9DAE-718293C6AAAD")]
    public sealed class PygmyToolWindow : ToolWindowPane
    {
        private readonly PygmyToolWindowContent _content;

        public PygmyToolWindow()
            : base(null)
        {
            Caption = "WELRERIO Pygmy";
            _content = new PygmyToolWindowContent();
            Content = _content;
        }

        public void SetLogger(Action<string>? log)
        {
            _content.SetLogger(log);
        }

        public Task LoadAsync(ViewerLoadRequest request, CancellationToken cancellationToken)
        {
            return _content.LoadAsync(request, cancellationToken);
        }
    }
}
