/*
 * Picks one .dtsx entry from a project archive that it reads as a zip. When the package's own
 * payload is supplied, it first compares each entry's bytes with it. It then falls back to
 * matching the file name, and last to matching the whole normalized path. A unique match wins.
 * Ambiguity at the byte or file-name stage throws, and so does finding nothing.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using SsmsPygmyExtension.Core.Abstractions;
using SsmsPygmyExtension.Core.Models;

namespace SsmsPygmyExtension.Core.Services;

public sealed class ProjectPackageEntryResolver : IProjectPackageEntryResolver
{
    public PackageEntryResolutionResult ResolvePreferredPackageEntry(byte[] projectPayload, string packageName, byte[]? internalPackagePayload)
    {
        if (projectPayload == null || projectPayload.Length == 0)
        {
            throw new InvalidOperationException("The project payload is empty.");
        }

        if (string.IsNullOrWhiteSpace(packageName))
        {
            throw new InvalidOperationException("Package name is required for package-level payload resolution.");
        }

        using (var stream = new MemoryStream(projectPayload, writable: false))
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true))
        {
            // Only entries whose full name ends in .dtsx, in any case, are candidates, and an
            // archive with none is rejected.
            var packageEntries = archive.Entries
                .Where(entry => entry.FullName.EndsWith(".dtsx", StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (packageEntries.Count == 0)
            {
                throw new InvalidOperationException("The SSIS project payload does not contain any package entries.");
            }

            // An empty internal payload counts as absent. Zero byte matches fall through to name
            // matching, but several identical entries throw instead of guessing.
            if (internalPackagePayload != null && internalPackagePayload.Length > 0)
            {
                var payloadMatches = packageEntries
                    .Where(entry => EntryMatchesPayload(entry, internalPackagePayload))
                    .ToList();

                if (payloadMatches.Count == 1)
                {
                    return new PackageEntryResolutionResult(payloadMatches[0].FullName, usedInternalPayloadComparison: true);
                }

                if (payloadMatches.Count > 1)
                {
                    throw new InvalidOperationException(
                        $"Multiple project entries match internal package payload for '{packageName}'.");
                }
            }

            var normalizedPackageFileName = NormalizePackageFileName(packageName);
            // This matches on the last path segment only. Package name Load Sales becomes Load
            // Sales.dtsx and hits entry sub\Load Sales.dtsx, while two folders holding that same
            // file name throw below.
            var filenameMatches = packageEntries
                .Where(entry => string.Equals(GetEntryFileName(entry), normalizedPackageFileName, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (filenameMatches.Count == 1)
            {
                return new PackageEntryResolutionResult(filenameMatches[0].FullName, usedInternalPayloadComparison: false);
            }

            if (filenameMatches.Count > 1)
            {
                throw new InvalidOperationException(
                    $"Package name '{normalizedPackageFileName}' is ambiguous in project payload. Use internal package comparison data to disambiguate.");
            }

            // The last attempt compares each entry's whole normalized path with the normalized
            // package name. Anything other than exactly one match ends in the exception below.
            var exactEntryMatches = packageEntries
                .Where(entry => string.Equals(NormalizeComparablePath(entry.FullName), NormalizeComparablePath(packageName), StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (exactEntryMatches.Count == 1)
            {
                return new PackageEntryResolutionResult(exactEntryMatches[0].FullName, usedInternalPayloadComparison: false);
            }

            throw new InvalidOperationException(
                $"Could not resolve package entry '{packageName}' in project payload.");
        }
    }

    /// <summary>
    /// Reads the entire entry into memory and compares it byte for byte, so each candidate is
    /// decompressed once per call.
    /// </summary>
    private static bool EntryMatchesPayload(ZipArchiveEntry entry, byte[] expectedPayload)
    {
        using (var stream = entry.Open())
        using (var ms = new MemoryStream())
        {
            stream.CopyTo(ms);
            return ms.ToArray().SequenceEqual(expectedPayload);
        }
    }

    /// <summary>
    /// Reduces a package name to a comparable file name and adds .dtsx when it is absent: My%20Pkg
    /// becomes My Pkg.dtsx, and Dir\Pkg.DTSX becomes Pkg.DTSX.
    /// </summary>
    private static string NormalizePackageFileName(string packageName)
    {
        var normalized = packageName.Trim();
        if (normalized.Length == 0)
        {
            return normalized;
        }

        var fileName = Path.GetFileName(NormalizeComparablePath(normalized));
        if (fileName.EndsWith(".dtsx", StringComparison.OrdinalIgnoreCase))
        {
            return fileName;
        }

        return fileName + ".dtsx";
    }

    private static string GetEntryFileName(ZipArchiveEntry entry)
    {
        return Path.GetFileName(NormalizeComparablePath(entry.FullName));
    }

    /// <summary>
    /// Trims, turns backslashes into forward slashes so Path.GetFileName splits on them on every
    /// platform, and percent-decodes. Blank input yields an empty string.
    /// </summary>
    private static string NormalizeComparablePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        var normalized = path.Trim().Replace('\\', '/');
        return TryUrlDecode(normalized);
    }

    /// <summary>
    /// If unescaping throws UriFormatException, the input is returned unchanged, so a malformed
    /// escape does not stop resolution.
    /// </summary>
    private static string TryUrlDecode(string value)
    {
        try
        {
            return Uri.UnescapeDataString(value);
        }
        catch (UriFormatException)
        {
            return value;
        }
    }
}
