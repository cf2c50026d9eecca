/*
 * Turns a resolved SSIS catalog node into a request for the viewer window. It takes the connection
 * string of the live Object Explorer connection through NodeObjectAdapter and builds a SQL payload
 * provider and an orchestrator on it. It then loads either a package or a project payload,
 * depending on the node kind. The returned request carries the payload as Base64, plus a window
 * title and a reuse key derived from the node context.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using SsmsPygmyExtension.Core.Models;
using SsmsPygmyExtension.Core.Services;
using SsmsPygmyExtension.Interop;

namespace SsmsPygmyExtension.Catalog;

public sealed class SsisCatalogPayloadService : ISsisCatalogPayloadService
{
    private readonly NodeObjectAdapter _nodeAdapter;
    private readonly Action<string>? _log;

    /// <summary>
    /// The log callback is optional; with none, the resolution message is simply not written.
    /// </summary>
    public SsisCatalogPayloadService(NodeObjectAdapter nodeAdapter, Action<string>? log = null)
    {
        _nodeAdapter = nodeAdapter ?? throw new ArgumentNullException(nameof(nodeAdapter));
        _log = log;
    }

    public async Task<ViewerLoadRequest> BuildViewerLoadRequestAsync(
        SsisCatalogNodeContext context,
        object selectedNode,
        CancellationToken cancellationToken)
    {
        // Fails fast with an InvalidOperationException carrying the adapter's reason, so no
        // payload work starts without a connection.
        if (!_nodeAdapter.TryExtractConnectionString(selectedNode, out var connectionString, out var connectionStringError))
        {
            throw new InvalidOperationException($"Unable to reuse active SSMS connection for selected node. {connectionStringError}");
        }

        // The extracted value passed only a loose text check, so a string the builder cannot parse
        // throws here and reaches the caller; the non-null assertion holds because a successful
        // extraction always sets a non-blank string.
        var connectionBuilder = new SqlConnectionStringBuilder(connectionString!);
        // The resolved name only feeds the log line below; the context's server name stands in
        // when the string has no data source.
        var resolvedServer = string.IsNullOrWhiteSpace(connectionBuilder.DataSource)
            ? context.ServerName
            : connectionBuilder.DataSource;

        _log?.Invoke($"Resolved SSMS connection string for server '{resolvedServer}'.");

        var provider = new SsisCatalogSqlPayloadProvider(connectionString!);
        // One provider built on the reused connection string fills both provider arguments of the
        // orchestrator.
        var orchestrator = new CatalogPayloadOrchestrator(provider, provider, new ProjectPackageEntryResolver());

        CatalogPayloadResult payload;
        // Every node kind other than Package takes the project path.
        if (context.NodeKind == SsisCatalogNodeKind.Package)
        {
            payload = await orchestrator.LoadPackagePayloadAsync(context, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            payload = await orchestrator.LoadProjectPayloadAsync(context, cancellationToken).ConfigureAwait(false);
        }

        return new ViewerLoadRequest
        {
            FileName = payload.FileName,
            ContentBase64 = Convert.ToBase64String(payload.ProjectPayload),
            PreferredPackageEntryPath = payload.PreferredPackageEntryPath,
            RestrictToPreferredPackage = payload.RestrictToPreferredPackage,
            WindowTitle = BuildWindowTitle(context),
            WindowReuseKey = BuildWindowReuseKey(context)
        };
    }

    private static string BuildWindowTitle(SsisCatalogNodeContext context)
    {
        // A package node with a blank package name falls back to the project name.
        if (context.NodeKind == SsisCatalogNodeKind.Package && !string.IsNullOrWhiteSpace(context.PackageName))
        {
            return $"{context.PackageName} - WELRERIO Pygmy";
        }

        return $"{context.ProjectName} - WELRERIO Pygmy";
    }

    /// <summary>
    /// Joins server, folder, project and, for package nodes only, the package name with a pipe,
    /// with nulls becoming empty; server SRV, folder F, project P and package A.dtsx give
    /// "SRV|F|P|A.dtsx", and a project node in the same place gives "SRV|F|P|".
    /// </summary>
    private static string BuildWindowReuseKey(SsisCatalogNodeContext context)
    {
        var packageToken = context.NodeKind == SsisCatalogNodeKind.Package
            ? context.PackageName ?? string.Empty
            : string.Empty;

        return string.Join("|",
            context.ServerName ?? string.Empty,
            context.FolderName ?? string.Empty,
            context.ProjectName ?? string.Empty,
            packageToken);
    }
}
