/*
 * An options page whose saved reuse mode is read on every window open. Any value other than
 * SingleWindow gives one window per WindowReuseKey.
 */
using System.ComponentModel;
using Microsoft.VisualStudio.Shell;

namespace SsmsPygmyExtension.Options
{
    public sealed class PygmyOptionsPage : DialogPage
    {
        [Category("Windows")]
        [DisplayName("Window reuse mode")]
        [Description("Controls whether Pygmy reuses one window or reuses a separate window per project/package.")]
        [DefaultValue(PygmyWindowReuseMode.SingleWindow)]
        public PygmyWindowReuseMode WindowReuseMode { get; set; }
    }
}
