/*
 * Carries the file as base64, hints for choosing a package, and the launcher's window title and
 * reuse key. The default key "single" matches the shared single-window key.
 */
namespace SsmsPygmyExtension.Interop
{
    public sealed class ViewerLoadRequest
    {
        public string FileName { get; set; } = string.Empty;

        public string ContentBase64 { get; set; } = string.Empty;

        public string? PreferredPackageEntryPath { get; set; }

        public bool RestrictToPreferredPackage { get; set; }

        public string WindowTitle { get; set; } = "WELRERIO Pygmy";

        public string WindowReuseKey { get; set; } = "single";
    }
}
