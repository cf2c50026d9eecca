/*
 * Raw metadata strings of a selected node; the context resolver scans all four for named segments.
 */
namespace SsmsPygmyExtension.Core.Models;

public sealed class NodeDescriptor
{
    public string? UrnPath { get; set; }

    public string? NavigationContext { get; set; }

    public string? InvariantName { get; set; }

    public string? Context { get; set; }
}
