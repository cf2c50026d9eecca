/*
 * Exercises CatalogPayloadOrchestrator with one fake serving as both the project and the
 * internal-package provider, beside the real ProjectPackageEntryResolver. A project load must
 * return the archive object itself, named after the project, with no preferred entry, and an empty
 * archive must throw. A package load must fall back to finding the entry by name when the internal
 * lookup throws, and must refuse a project-level context.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SsmsPygmyExtension.Core.Abstractions;
using SsmsPygmyExtension.Core.Models;
using SsmsPygmyExtension.Core.Services;
using Xunit;
using static SsmsPygmyExtension.Tests.ArchiveBuilder;

namespace SsmsPygmyExtension.Tests;

public sealed class CatalogPayloadOrchestratorTests
{
    private sealed class FakeProvider(byte[] project, Func<byte[]?> internalPackage) : IProjectPayloadProvider, IInternalPackagePayloadProvider
    {
        public Task<byte[]> GetProjectPayloadAsync(SsisCatalogNodeContext context, CancellationToken cancellationToken) => Task.FromResult(project);

        /// <summary>
        /// The delegate runs on every lookup, so a test can return a payload or null, or throw from
        /// it.
        /// </summary>
        public Task<byte[]?> TryGetPackagePayloadAsync(SsisCatalogNodeContext context, CancellationToken cancellationToken) => Task.FromResult(internalPackage());
    }

    private static CatalogPayloadOrchestrator Create(byte[] project, Func<byte[]?> internalPackage)
    {
        var provider = new FakeProvider(project, internalPackage);
        return new CatalogPayloadOrchestrator(provider, provider, new ProjectPackageEntryResolver());
    }

    /// <summary>
    /// Server SRV01, folder Finance and project Etl are fixed; only the kind and the package name
    /// vary.
    /// </summary>
    private static SsisCatalogNodeContext Context(SsisCatalogNodeKind kind, string? package) =>
        new(kind, "SRV01", "Finance", "Etl", package, new NodeDescriptor());

    [Fact]
    public async Task ProjectGivesWholeArchiveAndEmptyPayloadThrows()
    {
        var archive = Zip(("Load.dtsx", "<a/>"));
        var result = await Create(archive, () => null).LoadProjectPayloadAsync(Context(SsisCatalogNodeKind.Project, null));

        // The name is the project "Etl" plus ".ispac".
        Assert.Equal("Etl.ispac", result.FileName);
        Assert.Same(archive, result.ProjectPayload);
        Assert.Null(result.PreferredPackageEntryPath);
        Assert.False(result.RestrictToPreferredPackage);

        await Assert.ThrowsAsync<InvalidOperationException>(() => Create([], () => null).LoadProjectPayloadAsync(Context(SsisCatalogNodeKind.Project, null)));
    }

    [Fact]
    public async Task PackageResolvesByNameWhenInternalLookupThrows()
    {
        // The payload lookup fails, yet Load.dtsx must still resolve to x/Load.dtsx among the two
        // entries under x/.
        var orchestrator = Create(Zip(("x/Load.dtsx", "<a/>"), ("x/Other.dtsx", "<b/>")), () => throw new InvalidOperationException("version store down"));

        var result = await orchestrator.LoadPackagePayloadAsync(Context(SsisCatalogNodeKind.Package, "Load.dtsx"));

        Assert.Equal("x/Load.dtsx", result.PreferredPackageEntryPath);
        Assert.True(result.RestrictToPreferredPackage);
    }

    [Fact]
    public async Task NonPackageContextIsRefusedForPackageLoad()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => Create(Zip(("Load.dtsx", "<a/>")), () => null).LoadPackagePayloadAsync(Context(SsisCatalogNodeKind.Project, null)));
        Assert.Contains("package-level node contexts", error.Message);
    }
}
