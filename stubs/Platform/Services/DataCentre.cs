// Stand-in for the data-centre VM API (proxmoxdc_*): VMs by vmid with power state, tasks and their
// exit status. Backup codes are answered in DataCentreBackups.cs.
// State: kind "dc.vm" key vmid {vmid, node, location, status, name, cores, memory, disk, archive, ...};
// kind "dc.task" key upid {status, exitstatus, starttime, log}. A node of a cluster is a server row with that clusterid.
// A restore (qmrestore) runs on for a second after the call that starts it: until then its status answers
// "running", with no exit status.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Unibase.Data;
using Unibase.Platform.Data;
using Unibase.Platform.Integrations.Requests;
using Unibase.Platform.Managers;

namespace Unibase.Platform.Services
{
    public static partial class DataCentre
    {
        /// <summary>A call's value by name: the set or get options first, then the payload.</summary>
        internal static string Opt(ExecuteService s, string name)
        {
            object v = null;
            if (s.SetOptions?.Parameters?.TryGetValue(name, out v) == true || s.GetOptions?.Parameters?.TryGetValue(name, out v) == true ||
                (s.PayLoad as IDictionary<string, object>)?.TryGetValue(name, out v) == true)
                return Convert.ToString(v);
            return null;
        }

        /// <summary>Records a finished task and answers with its status, as the API's task wait does.</summary>
        internal static async Task<ActionResponse> TaskAsync(ActionRequest request, string type, string node, string vmid, string exitStatus, params string[] log)
        {
            // Task ids from the real VM API carry the node, a hex pid, the process start and the
            // start time, then the type, id and user. This stub puts eight random hex digits where
            // the pid goes and leaves out both time fields, so reading its fields by place gives
            // other values.
            var upid = "UPID:" + node + ":" + Guid.NewGuid().ToString("N").Substring(0, 8) + ":" + type + ":" + vmid + ":root@pam:";
            var task = new JObject { ["status"] = "stopped", ["exitstatus"] = exitStatus, ["starttime"] = DateTime.UtcNow, ["log"] = new JArray(log.Append("TASK " + exitStatus)) };
            await ServiceState.SetAsync(request, "dc.task", upid, task);
            return ServiceState.Answer(new JObject { ["data"] = upid, ["upid"] = upid, ["status"] = "stopped", ["exitstatus"] = exitStatus });
        }

        private static ActionResponse NoVm(string node, string vmid) =>
            ActionResponse.CreateErrorResponse("Configuration file 'nodes/" + node + "/qemu-server/" + vmid + ".conf' does not exist",
                "Configuration file 'nodes/" + node + "/qemu-server/" + vmid + ".conf' does not exist");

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
                case "proxmoxdc_gettaskstatusbyupid":
                    var upid = Opt(service, "data") ?? "";
                    var task = await ServiceState.GetAsync(request, "dc.task", upid);
                    if (task != null && upid.Contains(":qmrestore:") && (DateTime)task["starttime"] > DateTime.UtcNow.AddSeconds(-1))
                        return ServiceState.Answer(new JObject { ["upid"] = upid, ["status"] = "running" });
                    return task == null ? ActionResponse.CreateErrorResponse("404", "no such task '" + upid + "'") : ServiceState.Answer(task);
                case "proxmoxdc_getclusterresources":
                    return await ResourcesAsync(request, Opt(service, "location"));
            }
            string node = Opt(service, "node"), id = Opt(service, "vmid");
            if (string.IsNullOrEmpty(node) || string.IsNullOrEmpty(id))
                return ActionResponse.CreateErrorResponse("400", "parameter verification failed: node and vmid are required");
            var vm = await ServiceState.GetAsync(request, "dc.vm", id);
            if (code == "proxmoxdc_restorebackup")
            {
                if (vm != null)
                    return ActionResponse.CreateErrorResponse("500", "unable to restore VM " + id + " - VM " + id + " already exists on node '" + vm["node"] + "'");
                vm = new JObject { ["vmid"] = long.Parse(id), ["node"] = node, ["location"] = Opt(service, "location"), ["status"] = "stopped",
                    ["name"] = "VM" + id, ["archive"] = Opt(service, "archive"), ["storage"] = Opt(service, "storage"), ["disk"] = 0, ["cpu"] = 0, ["mem"] = 0 };
                await ServiceState.SetAsync(request, "dc.vm", id, vm);
                return await TaskAsync(request, "qmrestore", node, id, "OK", "restore vma archive: " + vm["archive"]);
            }
            if (vm == null || (string)vm["node"] != node)
                return NoVm(node, id);
            var status = (string)vm["status"];
            switch (code)
            {
                case "proxmoxdc_configvm":
                    var custom = Opt(service, "cicustom");
                    if (custom != null && await ServiceState.GetAsync(request, "dc.snippet", custom.Substring(custom.IndexOf(':') + 1)) == null)
                        return ActionResponse.CreateErrorResponse("500", "volume '" + custom.Substring(custom.IndexOf('=') + 1) + "' does not exist");
                    foreach (var key in new[] { "cores", "memory", "name", "ciuser", "cipassword", "ipconfig0", "ipconfig1", "sshkeys", "cicustom" })
                        if (Opt(service, key) != null)
                            vm[key] = Opt(service, key);
                    vm["location"] = Opt(service, "location") ?? (string)vm["location"];
                    await ServiceState.SetAsync(request, "dc.vm", id, vm);
                    return await TaskAsync(request, "qmconfig", node, id, "OK", "update VM " + id);
                case "proxmoxdc_extenddisk":
                    var size = Opt(service, "size") ?? "";
                    // This stub takes only a grow written as '+<number>G'. The real API also takes
                    // K, M and T units and sizes without '+', and this stub answers those with an
                    // error.
                    if (!size.StartsWith("+") || !size.EndsWith("G") || !decimal.TryParse(size.Substring(1, size.Length - 2), out var grow) || grow < 0)
                        return ActionResponse.CreateErrorResponse("400", "parameter verification failed: size: unable to parse '" + size + "'");
                    // No disk name is read here, so a single maxdisk for the whole VM grows,
                    // whereas the real API resizes only the disk it is given.
                    vm["maxdisk"] = (long)(((decimal?)vm["maxdisk"] ?? 0) + grow * 1024 * 1024 * 1024);
                    await ServiceState.SetAsync(request, "dc.vm", id, vm);
                    return ServiceState.Answer(new JObject { ["data"] = null });
                case "proxmoxdc_startvm":
                    if (status == "running")
                        return await TaskAsync(request, "qmstart", node, id, "VM " + id + " already running");
                    vm["status"] = "running";
                    break;
                case "proxmoxdc_stopvm":
                    vm["status"] = "stopped";
                    break;
                case "proxmoxdc_rebootvm":
                    if (status != "running")
                        return await TaskAsync(request, "qmreboot", node, id, "VM " + id + " not running");
                    break;
                case "proxmoxdc_deletevm":
                    if (status == "running")
                        return await TaskAsync(request, "qmdestroy", node, id, "VM " + id + " is running - destroy failed");
                    await ServiceState.DeleteAsync(request, "dc.vm", id);
                    return await TaskAsync(request, "qmdestroy", node, id, "OK", "destroy VM " + id);
                default:
                    return ActionResponse.CreateErrorResponse("404", "No service " + code);
            }
            await ServiceState.SetAsync(request, "dc.vm", id, vm);
            // Successful tasks here take the service name without its prefix as their type, e.g.
            // 'startvm' from proxmoxdc_startvm. The real API types them qmstart, qmstop and
            // qmreboot, as this stub's own failed starts and reboots are typed.
            return await TaskAsync(request, code.Substring(10), node, id, "OK", code.Substring(10) + " VM " + id);
        }

        /// <summary>The cluster's nodes (its servers; offline when their BMC is powered off) and its VMs; no answer when no node is online.</summary>
        private static async Task<ActionResponse> ResourcesAsync(ActionRequest request, string location)
        {
            var servers = await Db.TableAsync(request.Transaction, "select hostname, ilo from bizgazewelvivia_servers where clusterid::text = @c and coalesce(hostname, '') <> ''",
                new[] { new Parameter("c", location ?? "") });
            if (servers.Rows.Count == 0)
                return ActionResponse.CreateErrorResponse("595", "Connection refused: no node answers for location " + location);
            var data = new JArray();
            foreach (DataRow r in servers.Rows)
            {
                var bmc = r["ilo"] is string ilo ? await ServiceState.GetAsync(request, "bmc", ilo) : null;
                data.Add(new JObject { ["type"] = "node", ["node"] = (string)r["hostname"], ["status"] = (string)bmc?["Power"] == "Off" ? "offline" : "online" });
            }
            foreach (var (_, vm) in await ServiceState.ListAsync(request, "dc.vm"))
                if ((string)vm["location"] == location)
                {
                    var row = (JObject)vm.DeepClone();
                    row["type"] = "qemu";
                    foreach (var p in row.Properties().Where(p => p.Name != "vmid" && p.Name != "name" && p.Name != "node" && p.Name != "status" && p.Name != "type" && p.Value.Type == JTokenType.String).ToList())
                        p.Remove();
                    data.Add(row);
                }
            if (!data.Any(n => (string)n["status"] == "online"))
                return ActionResponse.CreateErrorResponse("595", "Connection refused: every node of location " + location + " is offline");
            return ServiceState.Answer(new JObject { ["data"] = data });
        }
    }
}
