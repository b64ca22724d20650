// Stand-in for the data-centre VM API's backups (proxmoxdc_* backup codes): backup jobs, archives and
// the logs of backup tasks. Jobs are rows "dc.backupjob" (key location/id, state {id, vmid}), archives
// "dc.archive" (key location/node/file), tasks "dc.task" (key upid, state {status, exitstatus, log}).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Unibase.Platform.Data;
using Unibase.Platform.Integrations.Requests;

namespace Unibase.Platform.Services
{
    public static partial class DataCentre
    {
        private static async Task<ActionResponse> BackupAsync(ActionRequest request, string code, ExecuteService service)
        {
            string P(string name) => Opt(service, name);
            var body = service.PayLoad == null ? new JObject() : JObject.FromObject(service.PayLoad);
            string location = P("location"), node = P("node");
            switch (code)
            {
                case "proxmoxdc_getbackupjobs":
                    var jobs = (await ServiceState.ListAsync(request, "dc.backupjob")).Where(j => j.Key.StartsWith(location + "/")).Select(j => j.State);
                    return ServiceState.Answer(new { data = jobs });
                case "proxmoxdc_updatebackupjob":
                    var job = await ServiceState.GetAsync(request, "dc.backupjob", location + "/" + P("id"));
                    if (job == null)
                        return ActionResponse.CreateErrorResponse("404", "No backup job " + P("id"));
                    job["vmid"] = string.Join(",", ((string)body["vmid"]).Split(',').Where(v => v != "").Distinct());
                    await ServiceState.SetAsync(request, "dc.backupjob", location + "/" + P("id"), job);
                    return ServiceState.Answer(new { data = (object)null });
                case "proxmoxdc_createbackup":
                    var vmid = (string)body["vmid"];
                    var now = DateTime.UtcNow;
                    // Here the whole 32-digit guid takes the pid's place and the time fields are
                    // left out, as in TaskAsync.
                    var upid = $"UPID:{node}:{Guid.NewGuid():N}:vzdump:{vmid}:root@pam:";
                    var file = $"vzdump-qemu-{vmid}-{now:yyyy_MM_dd-HH_mm_ss}.vma.zst";
                    var log = new[] { $"starting new backup job: vzdump {vmid} --storage {body["storage"]} --node {node}", $"Starting Backup of VM {vmid} (qemu)",
                        $"Backup started at {now:yyyy-MM-dd HH:mm:ss}", "status = running", $"VM Name: vm{vmid}", $"include disk 'scsi0' 'local-lvm:vm-{vmid}-disk-0'",
                        "backup mode: snapshot", "ionice priority: 7", $"creating vzdump archive '/mnt/{body["storage"]}/dump/{file}'",
                        $"Finished Backup of VM {vmid}", "Backup job finished successfully" }.Select(l => "INFO: " + l);
                    // The backup is stored as already stopped, with exit status OK and its full
                    // log. A real backup task is still running when its id comes back, and its log
                    // grows as it goes.
                    var task = new JObject { ["upid"] = upid, ["node"] = node, ["type"] = "vzdump", ["id"] = vmid, ["status"] = "stopped", ["exitstatus"] = "OK", ["log"] = new JArray(log) };
                    await ServiceState.SetAsync(request, "dc.task", upid, task);
                    await ServiceState.SetAsync(request, "dc.archive", $"{location}/{node}/{file}", new JObject { ["volid"] = $"{body["storage"]}:backup/{file}", ["vmid"] = vmid });
                    return ServiceState.Answer(new JObject(task.Properties().Where(t => t.Name != "log")));
                case "proxmoxdc_gettasklog":
                    var logged = await ServiceState.GetAsync(request, "dc.task", P("upid"));
                    if (logged == null)
                        return ActionResponse.CreateErrorResponse("404", "No task " + P("upid"));
                    return ServiceState.Answer(new { data = logged["log"].Select((t, i) => new { n = i + 1, t = (string)t }) });
                case "proxmoxdc_deletebackup":
                    var key = $"{location}/{node}/{P("volume")}";
                    if (await ServiceState.GetAsync(request, "dc.archive", key) == null)
                        return ActionResponse.CreateErrorResponse("404", "No backup " + P("volume"));
                    await ServiceState.DeleteAsync(request, "dc.archive", key);
                    return ServiceState.Answer(new { data = (object)null });
            }
            return ActionResponse.CreateErrorResponse("404", "No service " + code);
        }
    }
}
