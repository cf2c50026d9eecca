/*
 * Chooses which package entry inside a project archive best matches a named package.
 */
using SsmsPygmyExtension.Core.Models;

namespace SsmsPygmyExtension.Core.Abstractions;

public interface IProjectPackageEntryResolver
{
    PackageEntryResolutionResult ResolvePreferredPackageEntry(byte[] projectPayload, string packageName, byte[]? internalPackagePayload);
}
