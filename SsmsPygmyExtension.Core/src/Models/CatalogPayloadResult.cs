/*
 * Immutable outcome of loading a catalog node: archive bytes with a file name, plus an optional
 * entry path and a flag that limits use to that entry. The orchestrator sets both only for package
 * nodes.
 */
namespace SsmsPygmyExtension.Core.Models;

public sealed class CatalogPayloadResult
{
    public CatalogPayloadResult(
        string fileName,
        byte[] projectPayload,
        string? preferredPackageEntryPath,
        bool restrictToPreferredPackage)
    {
        FileName = fileName;
        ProjectPayload = projectPayload;
        PreferredPackageEntryPath = preferredPackageEntryPath;
        RestrictToPreferredPackage = restrictToPreferredPackage;
    }

    public string FileName { get; }

    public byte[] ProjectPayload { get; }

    public string? PreferredPackageEntryPath { get; }

    public bool RestrictToPreferredPackage { get; }
}
