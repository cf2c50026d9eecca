/*
 * Holds the chosen archive entry's full path, and whether a byte comparison with the package's own
 * payload selected it instead of name matching.
 */
namespace SsmsPygmyExtension.Core.Models;

public sealed class PackageEntryResolutionResult
{
    public PackageEntryResolutionResult(string entryPath, bool usedInternalPayloadComparison)
    {
        EntryPath = entryPath;
        UsedInternalPayloadComparison = usedInternalPayloadComparison;
    }

    public string EntryPath { get; }

    public bool UsedInternalPayloadComparison { get; }
}
