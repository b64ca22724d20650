// Stand-in for the data-centre VM API (proxmoxdc_*): VMs by vmid with power state, tasks and their
// exit status. Backup codes are answered in DataCentreBackups.cs.
using System.Threading.Tasks;
using Unibase.Platform.Data;
using Unibase.Platform.Integrations.Requests;

namespace Unibase.Platform.Services
{
    public static partial class DataCentre
    {
        public static async Task<ActionResponse> ExecuteAsync(ActionRequest request, string code, ExecuteService service)
        {
            switch (code)
            {
                case "proxmoxdc_createbackup":
                case "proxmoxdc_deletebackup":
                case "proxmoxdc_getbackupjobs":
                case "proxmoxdc_updatebackupjob":
                case "proxmoxdc_gettasklog":
                    return await BackupAsync(request, code, service);
                case "proxmoxdc_gettaskstatusbyupid": // backup tasks, in DataCentreBackups.cs
                    return await BackupTaskStatusAsync(request, service);
            }
            return ActionResponse.CreateErrorResponse("404", "No service " + code);
        }
    }
}
