using OpenApiClientLib.DTO;
using System.Threading.Tasks;

namespace OpenApiClientLib
{
    /// <summary>
    /// Finds the active DTE environment in the topology service.
    /// </summary>
    public interface ITopologyService
    {
        Task<TopologyEnvironment> GetOpenApiActiveDteEnvironment(string topologyEndpointUrl);
    }
}
