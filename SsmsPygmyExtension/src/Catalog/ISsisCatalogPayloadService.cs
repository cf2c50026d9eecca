/*
 * Declares the asynchronous contract that turns a catalog node context and selected node into a
 * viewer load request, or null.
 */
using System.Threading;
using System.Threading.Tasks;
using SsmsPygmyExtension.Core.Models;
using SsmsPygmyExtension.Interop;

namespace SsmsPygmyExtension.Catalog
{
    public interface ISsisCatalogPayloadService
    {
        Task<ViewerLoadRequest?> BuildViewerLoadRequestAsync(
            SsisCatalogNodeContext context,
            object? selectedNode,
            CancellationToken cancellationToken);
    }
}
