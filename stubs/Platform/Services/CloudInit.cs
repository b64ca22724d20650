// Stand-in for cloud-init scripts run on a VM (customcloudinit_*).
using System.Threading.Tasks;
using Unibase.Platform.Data;
using Unibase.Platform.Integrations.Requests;

namespace Unibase.Platform.Services
{
    public static partial class CloudInit
    {
        public static async Task<ActionResponse> ExecuteAsync(ActionRequest request, string code, ExecuteService service)
        {
            return ActionResponse.CreateErrorResponse("404", "No service " + code);
        }
    }
}
