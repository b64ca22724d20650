// Stand-in for the data-centre VM API (proxmoxdc_*): VMs by vmid with power state, tasks and their exit status.
using System.Threading.Tasks;
using Unibase.Platform.Data;
using Unibase.Platform.Integrations.Requests;

namespace Unibase.Platform.Services
{
    public static partial class DataCentre
    {
        public static async Task<ActionResponse> ExecuteAsync(ActionRequest request, string code, ExecuteService service)
        {
            return ActionResponse.CreateErrorResponse("404", "No service " + code);
        }
    }
}
