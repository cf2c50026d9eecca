/*
 * Drives the payload service end to end against a local server on a loopback port. Each test
 * instance writes a fresh data folder holding a project archive and a stored package file, then
 * starts the server over that folder; Dispose stops the server and deletes the folder. BuildAsync
 * follows the extension's own path: the adapter builds a descriptor from a node, the resolver
 * turns it into a context, and the service builds the viewer request. The nested classes imitate
 * the shapes of SSMS nodes, connections and node collections that the adapter has to read. The
 * tests cover a project node, a package node, two failure messages, and how the connection string
 * is found through parents, collections and cycles.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SsisDb;
using SsmsPygmyExtension.Catalog;
using SsmsPygmyExtension.Core.Services;
using SsmsPygmyExtension.Interop;
using Xunit;
using static SsmsPygmyExtension.Tests.ArchiveBuilder;

namespace SsmsPygmyExtension.Tests;

/// <summary>
/// Runs the real Microsoft.Data.SqlClient against the SSISDB stand-in on a free loopback port.
/// </summary>
public sealed class SsisCatalogPayloadServiceTests : IDisposable
{
    private const string ProjectUrn = "Server[@Name='SRV01']/IntegrationServices[@Name='SRV01']/Catalog[@Name='SSISDB']/CatalogFolder[@Name='Finance']/ProjectInfo[@Name='Etl']";
    /// <summary>
    /// A GUID in the folder name keeps concurrent test instances apart.
    /// </summary>
    private readonly string _dataFolder = Path.Combine(Path.GetTempPath(), "ssisdb-" + Guid.NewGuid().ToString("N"));
    private readonly SsisDbServer _server;
    /// <summary>
    /// Both entries are named Load.dtsx and differ only by folder, so only the stored package bytes
    /// can decide which one a package node maps to.
    /// </summary>
    private readonly byte[] _archive = Zip(("a/Load.dtsx", "<a/>"), ("b/Load.dtsx", "<b/>"));

    public SsisCatalogPayloadServiceTests()
    {
        Directory.CreateDirectory(Path.Combine(_dataFolder, "Finance", "Etl"));
        File.WriteAllBytes(Path.Combine(_dataFolder, "Finance", "Etl.ispac"), _archive);
        // These bytes equal the content of b/Load.dtsx, which is why the package test expects that
        // entry rather than a/Load.dtsx.
        File.WriteAllBytes(Path.Combine(_dataFolder, "Finance", "Etl", "Load"), Bytes("<b/>"));
        // The server must be started here because Node reads its Port to build the connection
        // string.
        _server = new SsisDbServer(_dataFolder);
        _server.Start();
    }

    public void Dispose()
    {
        // The server is disposed before the folder is deleted.
        _server.Dispose();
        Directory.Delete(_dataFolder, recursive: true);
    }

    /// <summary>
    /// Shaped like an SSMS node: the descriptor strings on the node, the connection string on a
    /// nested Connection object.
    /// </summary>
    internal sealed class SsmsNode
    {
        public string? UrnPath { get; set; }

        public object? Connection { get; set; }

        public object? Parent { get; set; }
    }

    internal sealed class SsmsConnection
    {
        public string? ConnectionString { get; set; }
    }

    /// <summary>
    /// A node collection with two indexers, both named Item.
    /// </summary>
    internal sealed class SsmsNodeCollection : System.Collections.Generic.List<SsmsNode>
    {
        /// <summary>
        /// This indexer returns null when no node has the given path.
        /// </summary>
        public SsmsNode? this[string urnPath] => Find(node => node.UrnPath == urnPath);

        /// <summary>
        /// The listed-parent test puts the connection here instead of on a node.
        /// </summary>
        public object? Hierarchy { get; set; }
    }

    /// <summary>
    /// Each node gets a connection string that points at this instance's server port, with
    /// encryption off for the loopback connection.
    /// </summary>
    private SsmsNode Node(string urnPath) => new()
    {
        UrnPath = urnPath,
        Connection = new SsmsConnection { ConnectionString = $"Data Source=127.0.0.1,{_server.Port};User ID=reader;Password=secret;Encrypt=False" }
    };

    private static Task<ViewerLoadRequest> BuildAsync(SsmsNode node)
    {
        var adapter = new NodeObjectAdapter();
        // A failed resolve fails the test with its reason before the service is called.
        Assert.True(new SsisCatalogNodeContextResolver().TryResolve(adapter.BuildDescriptor(node), out var context, out var reason), reason);
        return new SsisCatalogPayloadService(adapter).BuildViewerLoadRequestAsync(context!, node, CancellationToken.None);
    }

    [Fact]
    public async Task ProjectNodeGetsTheWholeStoredArchive()
    {
        var request = await BuildAsync(Node(ProjectUrn));

        Assert.Equal("Etl.ispac", request.FileName);
        Assert.Equal(Convert.ToBase64String(_archive), request.ContentBase64);
        Assert.Null(request.PreferredPackageEntryPath);
        Assert.False(request.RestrictToPreferredPackage);
        Assert.Equal("Etl - WELRERIO Pygmy", request.WindowTitle);
        // The key is server, folder, project and package joined by bars; a project node has no
        // package, so the key ends with a trailing bar.
        Assert.Equal("SRV01|Finance|Etl|", request.WindowReuseKey);
    }

    [Fact]
    public async Task PackageNodeResolvesToTheEntryTheVersionStoreHolds()
    {
        // The package name in this URN already ends in .dtsx, and the title below keeps it
        // unchanged.
        var request = await BuildAsync(Node(ProjectUrn + "/PackageInfo[@Name='Load.dtsx']"));

        Assert.Equal("b/Load.dtsx", request.PreferredPackageEntryPath);
        Assert.True(request.RestrictToPreferredPackage);
        Assert.Equal("Load.dtsx - WELRERIO Pygmy", request.WindowTitle);
        Assert.EndsWith("|Load.dtsx", request.WindowReuseKey);
    }

    [Fact]
    public async Task MissingProjectAndMissingConnectionFailWithTheirMessages()
    {
        // Renaming the project to 'Gone' gives a project with no stored archive, and the message
        // names it as folder/project.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => BuildAsync(Node(ProjectUrn.Replace("'Etl'", "'Gone'"))));
        Assert.Contains("did not return payload for 'Finance/Gone'", missing.Message);

        // This node has no Connection, so no connection string can be found.
        var unconnected = await Assert.ThrowsAsync<InvalidOperationException>(() => BuildAsync(new SsmsNode { UrnPath = ProjectUrn }));
        Assert.Contains("Unable to reuse active SSMS connection", unconnected.Message);
    }

    [Fact]
    public void AdapterFindsNestedConnectionStringAndEndsOnCycles()
    {
        var adapter = new NodeObjectAdapter();
        // The connection sits one Parent level up, so the search has to go past the node itself.
        var nested = new SsmsNode { Parent = new SsmsNode { Connection = new SsmsConnection { ConnectionString = "Server=deep;" } } };
        Assert.True(adapter.TryExtractConnectionString(nested, out var connectionString, out _));
        Assert.Equal("Server=deep;", connectionString);

        // The parent is a collection whose Hierarchy property holds the connection.
        var listed = new SsmsNode { Parent = new SsmsNodeCollection { Hierarchy = new SsmsConnection { ConnectionString = "Server=listed;" } } };
        Assert.True(adapter.TryExtractConnectionString(listed, out connectionString, out _));
        Assert.Equal("Server=listed;", connectionString);

        var first = new SsmsNode();
        // first and its parent point at each other, and the parent's connection has no string, so
        // the search must stop and fail instead of looping.
        first.Parent = new SsmsNode { Parent = first, Connection = new SsmsConnection() };
        Assert.False(adapter.TryExtractConnectionString(first, out _, out var failureReason));
        Assert.Contains("Could not extract active connection string", failureReason);
    }
}
