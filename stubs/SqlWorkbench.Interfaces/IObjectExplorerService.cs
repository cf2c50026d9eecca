// Stand-in for SSMS's Object Explorer service type in SqlWorkbench.Interfaces: the controller
// loads it by name and reaches Tree and GetSelectedNodes on the service object by reflection.
namespace Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;

public interface IObjectExplorerService
{
}
