/*
 * Fetches the whole project archive bytes for the catalog node that a context describes.
 */
using System.Threading;
using System.Threading.Tasks;
using SsmsPygmyExtension.Core.Models;

namespace SsmsPygmyExtension.Core.Abstractions;

public interface IProjectPayloadProvider
{
    Task<byte[]> GetProjectPayloadAsync(SsisCatalogNodeContext context, CancellationToken cancellationToken);
}
