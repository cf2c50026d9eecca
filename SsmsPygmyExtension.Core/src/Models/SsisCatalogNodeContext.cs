/*
 * Immutable description of a selected catalog node: server, folder, project and optional package
 * names, the node kind, and the raw descriptor it came from. The context resolver sets PackageName
 * only for Package nodes, and always with a .dtsx ending.
 */
namespace SsmsPygmyExtension.Core.Models;

public sealed class SsisCatalogNodeContext
{
    public SsisCatalogNodeContext(
        SsisCatalogNodeKind nodeKind,
        string serverName,
        string folderName,
        string projectName,
        string? packageName,
        NodeDescriptor descriptor)
    {
        NodeKind = nodeKind;
        ServerName = serverName;
        FolderName = folderName;
        ProjectName = projectName;
        PackageName = packageName;
        Descriptor = descriptor;
    }

    public SsisCatalogNodeKind NodeKind { get; }

    public string ServerName { get; }

    public string FolderName { get; }

    public string ProjectName { get; }

    public string? PackageName { get; }

    public NodeDescriptor Descriptor { get; }
}

public enum SsisCatalogNodeKind
{
    Unsupported = 0,
    Project = 1,
    Package = 2
}
