/*
 * Checks how the resolver turns an Object Explorer node's path strings into a catalog context with
 * server, folder, project and, for packages, a package name. The Resolve and Fail helpers wrap
 * TryResolve: one asserts success and returns the context, the other asserts failure with a null
 * context and returns the reason. The tests cover project and package nodes, the reason given for
 * each missing segment, and a descriptor that carries both path strings.
 */
using SsmsPygmyExtension.Core.Models;
using SsmsPygmyExtension.Core.Services;
using Xunit;

namespace SsmsPygmyExtension.Tests;

public sealed class SsisCatalogNodeContextResolverTests
{
    private const string CatalogPath =
        "Server[@Name='SRV01']/IntegrationServices[@Name='SRV01']/Catalog[@Name='SSISDB']";

    private static SsisCatalogNodeContext Resolve(NodeDescriptor descriptor)
    {
        // The reason is passed as the assertion message, so a failed resolve reports why it
        // failed.
        Assert.True(new SsisCatalogNodeContextResolver().TryResolve(descriptor, out var context, out var reason), reason);
        // TryResolve has returned true at this point, so the null-forgiving operator only silences
        // the nullable warning.
        return context!;
    }

    private static string Fail(string urnPath)
    {
        // A failed resolve must also leave the context null, and the reason is returned so callers
        // can match its text.
        Assert.False(new SsisCatalogNodeContextResolver().TryResolve(new NodeDescriptor { UrnPath = urnPath }, out var context, out var reason));
        Assert.Null(context);
        return reason;
    }

    [Fact]
    public void ProjectAndPackageNodesResolveFromUrnPath()
    {
        var project = Resolve(new NodeDescriptor { UrnPath = CatalogPath + "/CatalogFolder[@Name='Finance']/ProjectInfo[@Name='Etl']" });
        Assert.Equal(SsisCatalogNodeKind.Project, project.NodeKind);
        Assert.Equal(("SRV01", "Finance", "Etl"), (project.ServerName, project.FolderName, project.ProjectName));
        Assert.Null(project.PackageName);

        // The URN names the package 'Load' with no extension, and the assertion below expects
        // "Load.dtsx", so the resolver appends the extension.
        var package = Resolve(new NodeDescriptor { UrnPath = CatalogPath + "/CatalogFolder[@Name='Finance']/ProjectInfo[@Name='Etl']/PackageInfo[@Name='Load']" });
        Assert.Equal(SsisCatalogNodeKind.Package, package.NodeKind);
        Assert.Equal("Load.dtsx", package.PackageName);
    }

    [Fact]
    public void NodesMissingCatalogFolderOrProjectFailWithTheirReason()
    {
        Assert.Contains("not under SSISDB", Fail("Server[@Name='SRV01']/Database[@Name='master']"));
        // The path has a catalog but no CatalogFolder segment, so resolution fails on the folder
        // name before it looks for a project.
        Assert.Contains("folder name", Fail(CatalogPath + "/ProjectInfo[@Name='Etl']"));
        Assert.Contains("project name", Fail(CatalogPath + "/CatalogFolder[@Name='Finance']"));
    }

    [Fact]
    public void PrecedenceQuotingAndServerPlaceholder()
    {
        // Both strings are set, and the expected values come from NavigationContext. The folder
        // comes from Folder 'Nav''s', not from the later CatalogFolder 'Other', and the doubled
        // quote unescapes to one. Neither path has a Server segment, so the server name falls back
        // to the placeholder text.
        var context = Resolve(new NodeDescriptor
        {
            NavigationContext = "Catalog[@Name='SSISDB']/Folder[@Name='Nav''s']/CatalogFolder[@Name='Other']/Project[@Name='P1']",
            UrnPath = "Catalog[@Name='SSISDB']/Folder[@Name='Urn']/Project[@Name='P2']"
        });

        Assert.Equal("Nav's", context.FolderName);
        Assert.Equal("P1", context.ProjectName);
        Assert.Equal("(active SSMS connection)", context.ServerName);
    }
}
