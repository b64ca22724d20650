/*
 * Synchronises virtual machine state from clusters into the platform. For every stored Cluster it
 * calls the proxmoxdc_getclusterresources integration service, parses the returned VM list and
 * hands it to ServersSyncStatusAsync. The combined reported list then drives stage updates on
 * matching machine records: stage code 6 for a "stopped" status and 4 for a "running" one, or 11
 * when a row still holds the creation stage one to twenty-four hours after it was created.
 * Reported figures are then compared with the thresholds on stored VirtualMachine records to send
 * reminders. Finally the whole reported list is saved to the bizgazewelvivia_virtualmachinedetails
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using System.Threading.Tasks;
using Welvivia.Infos;
using Welvivia.Requests;
using Unibase.Core;
using Unibase.Platform.DataSources;
using Unibase.Platform.DataSources.Requests;
using Unibase.Platform.Integrations.Managers;
using Unibase.Platform.Reminders.Managers;
using Unibase.Platform.Apps.Managers;
using Unibase.Platform.Apps.Infos;
using Unibase.Platform.Apps.Requests;
using System.Data;
using Microsoft.Extensions.Configuration;
using Unibase.Platform.Managers;
using Unibase.Platform;
using Unibase.Platform.Data;
using Unibase.Platform.DataSources.Attributes;
using Unibase.Data.Sql;
using Unibase.Platform.Integrations;
using Newtonsoft.Json.Linq;
using Unibase.Platform.Integrations.Requests;
using System.Net.Mail;
using Unibase.Platform.Reminders.Requests;
using Unibase.Helpers;

namespace Welvivia.Managers
{
    internal partial class WelviviaManager : BaseManager, IWelviviaManager
    {
        /// <summary>
        /// Exposes the method as a platform action named getvirtualmachines, with the first action
        /// parameter mapped to "start".
        /// </summary>
        [ActionMethod(
         ApiName = "Get virtual machine data",
         AppName = "hireserver",
         Description = "Get virtual machine data",
         UniqueName = "bizgaze_welvivia_servers_getvirtualmachines",
         ModuleName = "machines",
         PackageName = "welvivia",
         ParamName1 = "start",
         MethodName = "getvirtualmachines"
        )]

        public async Task<ActionResponse> GetVirtualMachinesAsync(ActionRequest aRequest, bool Start)
        {
            // Collects the VMs reported by every cluster. Later steps all read it: stage sync,
            // threshold alerts, the final save and the returned count.
            List<VirtualMachine> reportedVms = new List<VirtualMachine>();
            // Never assigned, so the failure branch always passes null to ServersSyncStatusAsync.
            List<VirtualMachine> serversData = null;
            // One SelectRequest built from the action request is reused for every list, stage and
            // table query below.
            SelectRequest sRequest = SelectRequest.FromRequest(aRequest);

            // Every row returned here is treated as a cluster. Its ClusterId becomes the
            // "location" parameter of the integration call.
            var locationsResponse = await GetListAsync<Cluster>(sRequest);
            GetConnectionAsync(aRequest);

            if (locationsResponse.Result != null)
            {
                // Clusters are handled one after another. The first failed status sync returns an
                // error at once, and clusters after it are not visited.
                foreach (var cluster in locationsResponse.Result)
                {
                    var executeServiceRequest = new ExecuteService();
                    var parameterDict = new Dictionary<string, object>();

                    // Add key-value pairs to the dictionary
                    parameterDict.Add("location", cluster.ClusterId.ToString());

                    // The ExecuteService built just above is replaced here. The same location
                    // dictionary is sent both as the API parameters and as its JSON serialisation
                    // in ParentResult.
                    executeServiceRequest = new ExecuteService
                    {
                        SetOptions = new SetApiOptions
                        {
                            Parameters = parameterDict
                        },
                        ParentResult = new List<object> { JsonSerializer.Serialize(parameterDict) }
                    };

                    // Fetches the cluster's resources through the integration manager by service
                    // code. Only a Failure status is treated as an error; any other status has its
                    // Result converted to text.
                    var response = await _integrationManager.ExecuteRequestByServiceCodeAsync(aRequest, "proxmoxdc_getclusterresources", executeServiceRequest);

                    string vmStringList = string.Empty;
                    if (response.Status != ResponseStatus.Failure)
                    {
                        vmStringList = response.Result.ToString();
                    }
                    else
                    {
                        // On a failed fetch the cluster is still reported to
                        // ServersSyncStatusAsync, with a null list and the flag set to true.
                        // vmStringList stays empty, so no parsing follows.
                        var proxmoxServersSyncResponse = await ServersSyncStatusAsync(aRequest, serversData, cluster.ClusterId,true);
                        if (proxmoxServersSyncResponse.Status == ResponseStatus.Failure)
                        {
                            return ActionResponse.CreateErrorResponse("404", proxmoxServersSyncResponse.Message);
                        }
                    }

                    if (!string.IsNullOrEmpty(vmStringList))
                    {
                        // The response text must be a JSON object with a "data" member. That
                        // member is re-serialised and deserialised into VirtualMachine objects
                        // with System.Text.Json.
                        var clusterVms = JsonSerializer.Deserialize<List<VirtualMachine>>(JObject.Parse(vmStringList)["data"].ToString());
                        if (clusterVms != null)
                        {
                            // Concat builds a new list each time, so reportedVms grows with each
                            // cluster's VMs in cluster order.
                            reportedVms = reportedVms.Concat(clusterVms).ToList();
                            // The same sync call as the failure path, this time with the cluster's
                            // parsed VMs and the flag false. A Failure status stops the whole
                            // action.
                            var proxmoxServersSyncResponse = await ServersSyncStatusAsync(aRequest, clusterVms, cluster.ClusterId, false);

                            if (proxmoxServersSyncResponse.Status == ResponseStatus.Failure)
                            {
                                return ActionResponse.CreateErrorResponse("404", proxmoxServersSyncResponse.Message);
                            }

                        }
                    }
                }

                // Stage reconciliation runs only when at least one cluster reported VMs.
                if(reportedVms!=null && reportedVms.Count!=0)
                {
                    var machines = await GetMachinesAsync(sRequest);
                    // VM ids are compared as strings here. Only reported VMs whose vmid matches a
                    // machine record go on to the stage logic.
                    var machinesVmIDs = new HashSet<string>(machines.Result.Select(s => s.VMID.ToString()));
                    List<VirtualMachine> matchedData = reportedVms.Where(m => machinesVmIDs.Contains(m.vmid.ToString())).ToList();
                    
                    // The reference stages for codes 4 and 6 are looked up once, using the first
                    // machine's InstalledAppId. Every machine below is compared against these.
                    var StartstageInfo = await _stageManager.GetFirstStageAsync(sRequest,machines.Result[0].InstalledAppId,4);
                    var StopstageInfo = await _stageManager.GetFirstStageAsync(sRequest, machines.Result[0].InstalledAppId, 6);
                    foreach (var item in matchedData)
                    {
                        // Finds the machine record for this reported VM by numeric VMID equality.
                        var machine = machines.Result.Where(x => x.VMID == item.vmid).FirstOrDefault();
                        // Status-driven moves apply only to machines already at stage 4 or 6. This
                        // flips them between the two to match the status reported by the cluster.
                        if (machine != null &&( machine.StageId == StartstageInfo.Result.StageId || machine.StageId == StopstageInfo.Result.StageId) )
                        {

                            // The status comparison ignores case. Any status other than stopped or
                            // running leaves the stage unchanged.
                            if (item.status.ToLower() == "stopped")
                            {
                                var stopped = await _stageManager.GetFirstStageAsync(sRequest, machine.InstalledAppId, 6);
                                // The stage is rewritten only when it differs, so repeated runs
                                // make no redundant updates.
                                if (stopped.Result.StageId != machine.StageId)
                                {
                                    await UpdateMachineStageAsync(aRequest, (long)machine.MachineId, 6);
                                }
                            }
                            else if (item.status.ToLower() == "running")
                            {
                                var start = await _stageManager.GetFirstStageAsync(sRequest, machine.InstalledAppId, 4);
                                if (start.Result.StageId != machine.StageId)
                                {
                                    await UpdateMachineStageAsync(aRequest, (long)machine.MachineId, 4);
                                }
                            }

                        }

                        // These four stage lookups use this machine's own InstalledAppId, for the
                        // checks on codes 3, 5, 9 and 1 below.
                        var preStartStageInfo = await _stageManager.GetFirstStageAsync(sRequest, machine.InstalledAppId, 3);
                        var preStopStageInfo = await _stageManager.GetFirstStageAsync(sRequest, machine.InstalledAppId, 5);
                        var preDeleteStageInfo = await _stageManager.GetFirstStageAsync(sRequest, machine.InstalledAppId, 9);
                        var createStageInfo = await _stageManager.GetFirstStageAsync(sRequest, machine.InstalledAppId, 1);

                        var datetime = DateTime.UtcNow;
                        // Reads the raw bizgazewelvivia_machines row for this vmid to get its
                        // created date and its stored stage id.
                        var select = new Unibase.Data.Sql.Select().AllColumns().From("bizgazewelvivia_machines")
                        .Where("vmid", item.vmid);

                        var sqlParams = new List<Unibase.Data.Parameter>();
                        sqlParams.Add(new Unibase.Data.Parameter("vmid", item.vmid));
                        DataTable res = await GetDataTableAsync(sRequest, select, sqlParams);

                        // If no row is found, createdDate stays at DateTime's default value, year
                        // 1. The time difference is then many days and the age check below is
                        // skipped.
                        DateTime createdDate = new DateTime();
                        long stageId = 0;
                        if (res.Rows.Count!= 0)
                        {
                            // Only the first matching row is used. The created date is parsed from
                            // its text form.
                            createdDate = DateTime.Parse(res.Rows[0]["createddate"].ToString());
                            stageId = Convert.ToInt64(res.Rows[0]["stageid"].ToString());
                        }
                        var timeDiff = datetime.Subtract(createdDate);
                        // This window only catches rows aged from one hour up to just under a day.
                        // For example, created 3 hours ago gives Days 0 and Hours 3, which enters;
                        // created 30 minutes or 26 hours ago does not.
                        if (timeDiff.Days == 0 && timeDiff.Hours >= 1)
                        {
                            // Machines at stage 3, 5, 9 or 1 in this window are the ones treated
                            // as stuck in a transitional stage.
                            if (machine.StageId == preStopStageInfo.Result.StageId ||
                                machine.StageId == preStartStageInfo.Result.StageId ||
                                machine.StageId == preDeleteStageInfo.Result.StageId ||
                                machine.StageId == createStageInfo.Result.StageId)
                            {
                                // The test reads the stage id stored in the database row, not the
                                // machine object. A row still at the creation stage is moved to
                                // stage code 11.
                                if (stageId == createStageInfo.Result.StageId)
                                {
                                    var failed = await _stageManager.GetFirstStageAsync(sRequest, machine.InstalledAppId, 11);
                                    if (failed.Result.StageId != machine.StageId)
                                    {
                                        await UpdateMachineStageAsync(aRequest, (long)machine.MachineId, 11);
                                    }
                                }
                                else
                                if (machine.StageId == preStopStageInfo.Result.StageId || machine.StageId == preStartStageInfo.Result.StageId || machine.StageId == preDeleteStageInfo.Result.StageId)
                                {
                                    // Machines held at stage 3, 5 or 9 are settled to 6 or 4 from
                                    // the reported status, the same way as the earlier block.
                                    if (item.status.ToLower() == "stopped")
                                    {
                                        var stopped = await _stageManager.GetFirstStageAsync(sRequest, machine.InstalledAppId, 6);
                                        if (stopped.Result.StageId != machine.StageId)
                                        {
                                            await UpdateMachineStageAsync(aRequest, (long)machine.MachineId, 6);
                                        }
                                    }
                                    else if (item.status.ToLower() == "running")
                                    {
                                        var start = await _stageManager.GetFirstStageAsync(sRequest, machine.InstalledAppId, 4);
                                        if (start.Result.StageId != machine.StageId)
                                        {
                                            await UpdateMachineStageAsync(aRequest, (long)machine.MachineId, 4);
                                        }
                                    }
                                }
                            }
                           

                        }
                    }
                }
                
                // Stored VirtualMachine records supply the per-VM threshold values and the
                // recipients for the alerts.
                var storedVms = await GetListAsync<VirtualMachine>(sRequest);

                if (reportedVms != null && reportedVms.Count > 0 && storedVms.Result.Count > 0 && storedVms.Result != null)
                {
                    // This is an inner join on vmid, so only VMs that are both reported and stored
                    // produce alert rows. The query is deferred: each ToList below re-runs the
                    // join.
                    var query =
                        from data in reportedVms
                        join data2 in storedVms.Result
                            on data.vmid equals data2.vmid
                        select new
                        {
                            // Identity, recipient and threshold fields come from the stored record
                            // (data2), and the live measurements come from the reported one
                            // (data).
                            vmid = data2.vmid,
                            versionGuid = data2.VersionGuid,
                            machineName = data2.MachineName,
                            machineid=data2.Machineid,
                            cpu = Math.Round((data.cpu * 100)),
                            cpuusage = data2.cpuusage,
                            tennantId = data2.TenantId,
                            contactid = data2.contactid,
                            ToUserName = data2.ToUserName,
                            proxmoxNetin = data.netin,
                            proxmoxNetOut = data.netout,
                            proxmoxDisk = data.disk,
                            proxmoxDiskRead = data.diskread,
                            proxmoxDiskWrite = data.diskwrite,
                            thresholdDiskwrite = data2.diskwrite,
                            thresholdDisk = data2.disk,
                            thresholdDiskRead = data2.diskread,
                            thresholdnetout = data2.netout,
                            thresholdNetin = data2.netin,
                            proxmoxMem = Math.Round(((Convert.ToInt64(data.mem) / 1024)/1024)/1024.0)
                        };

                    // Alerts when the scaled cpu exceeds the stored cpuusage threshold. A
                    // threshold of 0 turns the alert off. For example, a threshold of 80 and a cpu
                    // of 0.85 (scaled to 85) give 80 < 85 and one reminder.
                    var cpuNotifications = query
                    .Where(x => Convert.ToInt32(x.cpuusage) < Convert.ToInt32((double)x.cpu) && x.cpuusage!=0)
                    .ToList();
                    // A single Reminder object is shared by every alert below. The sender fields
                    // are set once from the caller's identity, and each send overwrites the
                    // message, subject, date and recipient.
                    Reminder remobj = new Reminder();
                    remobj.ReminderStatusId = 1;
                    remobj.ReminderTypeId = 6;
                    remobj.FromUserId = aRequest.Identity.UserId;
                    remobj.FromUserName = aRequest.Identity.Name;
                    remobj.FromUnibaseId = aRequest.Identity.UnibaseId;
                    if (cpuNotifications.Count > 0)
                    {
                        foreach (var not in cpuNotifications)
                        {
                            remobj.Message = string.Format("Your {0} cpu usage - {1} is greater than your threshold criteria", not.machineName, (double)not.cpu);
                            remobj.Subject = string.Format("{0} cpu usage {1} ", not.machineName, (double)not.cpu);
                            remobj.ReminderDate = DateTime.UtcNow;
                            remobj.ToUserId = not.contactid;
                            remobj.ToUserName = not.ToUserName;
                            // One reminder is sent per matching VM, to the contact stored on that
                            // VM's record.
                            await _remindermanager.SendReminderAsync(aRequest, remobj);
                        }
                    }

                    // Each remaining check follows the same rule as cpu. It compares the stored
                    // threshold with the reported value as 64-bit integers, and skips VMs whose
                    // threshold is 0.
                    var diskReadNotification = query
                    .Where(x => Convert.ToInt64(x.thresholdDiskRead) < Convert.ToInt64(x.proxmoxDiskRead) && x.thresholdDiskRead!=0)
                    .ToList();

                    if (diskReadNotification.Count > 0)
                    {
                        foreach (var not in diskReadNotification)
                        {
                            remobj.Message = string.Format("Your {0} DiskRead - {1} is greater than your threshold criteria", not.machineName, not.proxmoxDiskRead);
                            remobj.Subject = string.Format("{0} DiskRead {1} ", not.machineName, not.proxmoxDiskRead);
                            remobj.ReminderDate = DateTime.UtcNow;
                            remobj.ToUserId = not.contactid;
                            remobj.ToUserName = not.ToUserName;
                            await _remindermanager.SendReminderAsync(aRequest, remobj);
                        }
                    }

                    // Disk write alerts compare the stored diskwrite threshold with the reported
                    // diskwrite value.
                    var diskWriteNotification = query
                    .Where(x => Convert.ToInt64(x.thresholdDiskwrite) <Convert.ToInt64(x.proxmoxDiskWrite)&& x.thresholdDiskwrite!=0)
                    .ToList();

                    if (diskWriteNotification.Count > 0)
                    {
                        foreach (var not in diskWriteNotification)
                        {
                            remobj.Message = string.Format("Your {0} Disk Write - {1} is greater than your threshold criteria", not.machineName, not.proxmoxDiskWrite);
                            remobj.Subject = string.Format("{0} Disk Write {1} ", not.machineName, not.proxmoxDiskWrite);
                            remobj.ReminderDate = DateTime.UtcNow;
                            remobj.ToUserId = not.contactid;
                            remobj.ToUserName = not.ToUserName;
                            await _remindermanager.SendReminderAsync(aRequest, remobj);
                        }
                    }

                    // Incoming network alerts compare the stored netin threshold with the reported
                    // netin.
                    var netinNotification = query
                    .Where(x => Convert.ToInt64(x.thresholdNetin) < Convert.ToInt64(x.proxmoxNetin) && x.thresholdNetin!=0)
                    .ToList();

                    if (netinNotification.Count > 0)
                    {
                        foreach (var not in netinNotification)
                        {
                            remobj.Message = string.Format("Your {0} net incomingtraffic - {1} is greater than your threshold criteria", not.machineName, not.proxmoxNetin);
                            remobj.Subject = string.Format("{0} cpu incomingtraffic {1} ", not.machineName, not.proxmoxNetin);
                            remobj.ReminderDate = DateTime.UtcNow;
                            remobj.ToUserId = not.contactid;
                            remobj.ToUserName = not.ToUserName;
                            await _remindermanager.SendReminderAsync(aRequest, remobj);
                        }
                    }

                    // Outgoing network alerts compare the stored netout threshold with the
                    // reported netout. The value is cast to double only for the message text.
                    var netoutNotification = query
                    .Where(x => Convert.ToInt64(x.thresholdnetout) < Convert.ToInt64(x.proxmoxNetOut) && x.thresholdnetout!=0)
                    .ToList();

                    if (netoutNotification.Count > 0)
                    {
                        foreach (var not in netoutNotification)
                        {
                            remobj.Message = string.Format("Your {0} outboundtraffic - {1} is greater than your threshold criteria", not.machineName, (double)not.proxmoxNetOut);
                            remobj.Subject = string.Format("{0} outboundtraffic {1} ", not.machineName, (double)not.proxmoxNetOut);
                            remobj.ReminderDate = DateTime.UtcNow;
                            remobj.ToUserId = not.contactid;
                            remobj.ToUserName = not.ToUserName;
                            await _remindermanager.SendReminderAsync(aRequest, remobj);
                        }
                    }

                    // Disk usage alerts compare the stored disk threshold with the reported disk
                    // figure.
                    var diskusageNotification = query
                    .Where(x => Convert.ToInt64(x.thresholdDisk) < Convert.ToInt64(x.proxmoxDisk) && x.thresholdDisk!=0)
                    .ToList();

                    if (diskusageNotification.Count > 0)
                    {
                        foreach (var not in diskusageNotification)
                        {
                            remobj.Message = string.Format("Your {0} Disk - {1} is greater than your threshold criteria", not.machineName, not.proxmoxDisk);
                            remobj.Subject = string.Format("{0} Disk {1} ", not.machineName, not.proxmoxDisk);
                            remobj.ReminderDate = DateTime.UtcNow;
                            remobj.ToUserId = not.contactid;
                            remobj.ToUserName = not.ToUserName;
                            await _remindermanager.SendReminderAsync(aRequest, remobj);
                        }
                    }
                }
                // Saves every reported VM, matched or not, to the details collection. This runs
                // even when the list is empty.
                await _nsdbContext.SaveObjectsToCollectionAsync(GetConnection(aRequest), reportedVms, "bizgazewelvivia_virtualmachinedetails");
                
                // The response reports how many VMs were collected across all clusters. For
                // example, 7 VMs give "7 records inserted".
                if (reportedVms.Count > 0)
                {
                    return ActionResponse.CreateSuccessResponse("200", reportedVms.Count + " records inserted");
                }
                return ActionResponse.CreateErrorResponse("404", "No data found");
            }
            // Returned only when the cluster list came back with a null Result.
            return ActionResponse.CreateErrorResponse("404", "locations does not exist");
        }
    }
}
