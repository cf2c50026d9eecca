/*
 * Checks ProjectPackageEntryResolver on small archives from ArchiveBuilder.Zip: it picks the one
 * entry whose bytes equal the internal payload, falls back to a unique file name when no payload
 * is given, and throws InvalidOperationException for ambiguous, missing or unknown packages.
 */
using System;
using SsmsPygmyExtension.Core.Services;
using Xunit;
using static SsmsPygmyExtension.Tests.ArchiveBuilder;

namespace SsmsPygmyExtension.Tests;

public sealed class ProjectPackageEntryResolverTests
{
    private readonly ProjectPackageEntryResolver _resolver = new();

    [Fact]
    public void OneByteIdenticalEntryWinsAndTwoIdenticalEntriesThrow()
    {
        var archive = Zip(("a/Load.dtsx", "<a/>"), ("b/Load.dtsx", "<b/>"), ("Other.dtsx", "<b/>"));

        var result = _resolver.ResolvePreferredPackageEntry(archive, "Load.dtsx", Bytes("<a/>"));
        Assert.Equal("a/Load.dtsx", result.EntryPath);
        Assert.True(result.UsedInternalPayloadComparison);

        // Now "<b/>" equals both b/Load.dtsx and Other.dtsx, and the resolver must throw rather
        // than choose.
        Assert.Throws<InvalidOperationException>(() => _resolver.ResolvePreferredPackageEntry(archive, "Load.dtsx", Bytes("<b/>")));
    }

    [Fact]
    public void UniqueFileNameResolvesAndAmbiguousFileNameThrows()
    {
        // The name is given without ".dtsx" yet still matches; the manifest entry is not a
        // candidate.
        var result = _resolver.ResolvePreferredPackageEntry(Zip(("sub/Load.dtsx", "<a/>"), ("Project.manifest", "")), "Load", null);
        Assert.Equal("sub/Load.dtsx", result.EntryPath);
        Assert.False(result.UsedInternalPayloadComparison);

        var ambiguous = Zip(("a/Load.dtsx", "<a/>"), ("b/Load.dtsx", "<b/>"));
        // The payload "<c/>" matches neither entry, so the two same-named entries leave the choice
        // open.
        var error = Assert.Throws<InvalidOperationException>(() => _resolver.ResolvePreferredPackageEntry(ambiguous, "Load.dtsx", Bytes("<c/>")));
        Assert.Contains("ambiguous", error.Message);
    }

    [Fact]
    public void ArchiveWithoutPackagesAndUnknownNameThrow()
    {
        var noPackages = Assert.Throws<InvalidOperationException>(() => _resolver.ResolvePreferredPackageEntry(Zip(("Project.manifest", "")), "Load.dtsx", null));
        Assert.Contains("does not contain any package entries", noPackages.Message);

        var unknown = Assert.Throws<InvalidOperationException>(() => _resolver.ResolvePreferredPackageEntry(Zip(("Load.dtsx", "<a/>")), "Missing.dtsx", null));
        Assert.Contains("Could not resolve package entry", unknown.Message);
    }
}
