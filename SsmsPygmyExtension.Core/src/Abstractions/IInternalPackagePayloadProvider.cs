/*
 * Optionally fetches one package's own bytes for a catalog node; a null result means none are
 * available.
 */
using System.Threading;
using System.Threading.Tasks;
using SsmsPygmyExtension.Core.Models;

namespace SsmsPygmyExtension.Core.Abstractions;

public interface IInternalPackagePayloadProvider
{
    Task<byte[]?> TryGetPackagePayloadAsync(SsisCatalogNodeContext context, CancellationToken cancellationToken);
}
