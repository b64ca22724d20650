// Stand-in for the servers' BMCs (redfish_*): power state and mounted media.
using System.Threading.Tasks;
using Unibase.Platform.Data;
using Unibase.Platform.Integrations.Requests;

namespace Unibase.Platform.Services
{
    public static partial class Bmc
    {
        public static async Task<ActionResponse> ExecuteAsync(ActionRequest request, string code, ExecuteService service)
        {
            return ActionResponse.CreateErrorResponse("404", "No service " + code);
        }
    }
}
