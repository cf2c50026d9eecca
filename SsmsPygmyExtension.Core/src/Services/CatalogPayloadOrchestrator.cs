/*
 * Builds a loadable project archive result from a resolved catalog node. Both load methods fetch
 * the full project bytes through the project provider and reject empty results. The package path
 * first asks the internal provider for the package's own bytes, then lets the entry resolver pick
 * the archive entry to focus on. The providers and the resolver are injected once and shared by
 * both methods.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SsmsPygmyExtension.Core.Abstractions;
using SsmsPygmyExtension.Core.Models;

namespace SsmsPygmyExtension.Core.Services;

public sealed class CatalogPayloadOrchestrator
{
    private readonly IProjectPayloadProvider _projectPayloadProvider;
    private readonly IInternalPackagePayloadProvider _internalPackagePayloadProvider;
    private readonly IProjectPackageEntryResolver _packageEntryResolver;

    public CatalogPayloadOrchestrator(
        IProjectPayloadProvider projectPayloadProvider,
        IInternalPackagePayloadProvider internalPackagePayloadProvider,
        IProjectPackageEntryResolver packageEntryResolver)
    {
        // All three collaborators are required, so a null one fails construction rather than the
        // first load.
        _projectPayloadProvider = projectPayloadProvider ?? throw new ArgumentNullException(nameof(projectPayloadProvider));
        _internalPackagePayloadProvider = internalPackagePayloadProvider ?? throw new ArgumentNullException(nameof(internalPackagePayloadProvider));
        _packageEntryResolver = packageEntryResolver ?? throw new ArgumentNullException(nameof(packageEntryResolver));
    }

    public async Task<CatalogPayloadResult> LoadProjectPayloadAsync(SsisCatalogNodeContext context, CancellationToken cancellationToken = default)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        var projectPayload = await _projectPayloadProvider
            .GetProjectPayloadAsync(context, cancellationToken)
            .ConfigureAwait(false);

        // A null or zero-length array is treated as failure, so callers never receive an empty
        // archive.
        if (projectPayload == null || projectPayload.Length == 0)
        {
            throw new InvalidOperationException(
                $"catalog.get_project returned an empty payload for '{context.FolderName}/{context.ProjectName}'.");
        }

        // Project nodes carry no preferred entry, and the file name is the project name plus
        // .ispac: project Sales gives Sales.ispac.
        return new CatalogPayloadResult(
            fileName: context.ProjectName + ".ispac",
            projectPayload: projectPayload,
            preferredPackageEntryPath: null,
            restrictToPreferredPackage: false);
    }

    /// <summary>
    /// Loads a package node payload as a project wrapper.
    /// </summary>
    public async Task<CatalogPayloadResult> LoadPackagePayloadAsync(SsisCatalogNodeContext context, CancellationToken cancellationToken = default)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        // Project-level contexts and blank package names are refused before any provider is
        // called.
        if (context.NodeKind != SsisCatalogNodeKind.Package || string.IsNullOrWhiteSpace(context.PackageName))
        {
            throw new InvalidOperationException("Package payload can only be resolved for package-level node contexts.");
        }

        var packageName = context.PackageName!;
        // This stays null if the provider returns nothing or throws, and the resolver then matches
        // by name only.
        byte[]? internalPackagePayload = null;
        try
        {
            internalPackagePayload = await _internalPackagePayloadProvider
                .TryGetPackagePayloadAsync(context, cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // Best-effort hook; fallback resolution still applies.
        }

        // Unlike the internal fetch, this call is not guarded, so its failures and cancellation
        // reach the caller.
        var projectPayload = await _projectPayloadProvider
            .GetProjectPayloadAsync(context, cancellationToken)
            .ConfigureAwait(false);

        if (projectPayload == null || projectPayload.Length == 0)
        {
            throw new InvalidOperationException(
                $"catalog.get_project returned an empty payload for '{context.FolderName}/{context.ProjectName}'.");
        }

        // The resolver throws when no entry matches or the match is ambiguous, and that exception
        // propagates unchanged.
        var resolution = _packageEntryResolver.ResolvePreferredPackageEntry(projectPayload, packageName, internalPackagePayload);

        // Unlike project loads, the result names the chosen entry and sets the restriction flag.
        return new CatalogPayloadResult(
            fileName: context.ProjectName + ".ispac",
            projectPayload: projectPayload,
            preferredPackageEntryPath: resolution.EntryPath,
            restrictToPreferredPackage: true);
    }
}
