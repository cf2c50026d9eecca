/*
 * Turns raw node metadata into a catalog context, or reports why it cannot.
 */
using SsmsPygmyExtension.Core.Models;

namespace SsmsPygmyExtension.Core.Abstractions;

public interface INodeContextResolver
{
    bool TryResolve(NodeDescriptor descriptor, out SsisCatalogNodeContext? context, out string failureReason);
}
