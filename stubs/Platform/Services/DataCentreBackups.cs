// Stand-in for the data-centre VM API's backups (proxmoxdc_* backup codes): backup jobs, archives and
// the logs of backup tasks.
using System.Threading.Tasks;
using Unibase.Platform.Data;
using Unibase.Platform.Integrations.Requests;

namespace Unibase.Platform.Services
{
    public static partial class DataCentre
    {
        private static async Task<ActionResponse> BackupAsync(ActionRequest request, string code, ExecuteService service)
        {
            return ActionResponse.CreateErrorResponse("404", "No service " + code);
        }
    }
}
