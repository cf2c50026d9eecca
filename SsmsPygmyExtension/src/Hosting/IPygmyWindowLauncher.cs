/*
 * Declares an asynchronous operation that opens a viewer window for a load request.
 */
using System.Threading;
using System.Threading.Tasks;
using SsmsPygmyExtension.Interop;

namespace SsmsPygmyExtension.Hosting
{
    public interface IPygmyWindowLauncher
    {
        Task OpenAsync(ViewerLoadRequest request, CancellationToken cancellationToken);
    }
}
