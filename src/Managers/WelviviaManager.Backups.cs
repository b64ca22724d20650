/*
 * Starts a backup for each eligible machine through integration services called by service code,
 * then follows up on earlier backup tasks to record archive file names and prune older backups.
 * CreateMachineBackups works in two passes over one shared SelectRequest whose filter is replaced
 * between queries. The first pass walks the active branches, asks the create-backup service to
 * back up each machine, checks the returned exit status and saves a backup form row holding the
 * returned task id. The second pass reads the backup rows of the selected machines, queries each
 * task's status and log, stores the archive name of finished tasks and deletes one older backup of
 * the same machine. Any failure in either pass returns an error at once, and work already done
 * stays in place.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Dynamic;
using Unibase.Data;
using Unibase.Platform.Data;
using Unibase.Platform.Forms;
using Unibase.Platform.Integrations;
using Unibase.Data.Expressions;
using Unibase.Platform.DataSources.Attributes;
using Unibase.Platform.DataSources.Requests;
using Unibase.Platform.Integrations.Requests;
using Unibase.Platform.Forms.Requests;
using Unibase.Data.Sql;
using Unibase.Platform.Managers;
using Unibase.Platform.Forms.Managers;
using Unibase.Platform.Forms.Infos;
using Bizgaze.CRM.Companies.Managers;
using Bizgaze.CRM.Companies.Infos;
using Unibase.Platform.Integrations.Managers;
using Welvivia.Enums;
using Welvivia.Infos;
using System.Net.Http;
using System.Text.Json;
using System.Data;
using System.Net.Http.Headers;
namespace Welvivia.Managers
{
    internal partial class WelviviaManager:BaseManager, IWelviviaManager
    {
        /// <summary>
        /// Returns success only after both passes finish. An early error response stops every later
        /// machine and the whole second pass, while backups already started and rows already saved
        /// are kept. Every failure uses the same "404" code with a message naming the step.
        /// </summary>
        [ActionMethod(ApiName = "CreateMachineBackups", AppName = "hireserver", Description = "To Backup Machines", UniqueName = "bizgaze_welvivia_servers_createmachinebackups", MethodName = "createmachinebackups", ModuleName = "machines", PackageName = "welvivia")]
        public async Task<ActionResponse> CreateMachineBackups(ActionRequest aRequest)
        {
            // The same request object is reused for the queries below; the machine filter is
            // replaced before the backup records are read.
            SelectRequest sRequest = SelectRequest.FromRequest(aRequest);
            // Branches are read before any filter is set on sRequest, so this query runs with
            // whatever the incoming request carried.
            SelectResponse<List<Branch>> locations = await _companyManager.GetBranchesAsync(sRequest);
            // Only machines with backup enabled and a status outside 10 and 12 are selected. The
            // backup-record query further down is limited to these machines.
            sRequest.Filter(!Exp.In("refstatusid", new long[] { (long)MachineStatus.Delete, (long)MachineStatus.OnHold }) &
                            Exp.Eq(Machine.Property.IsBackupEnabled.ToString(), true));
            // The filter set just above replaces nothing yet; from here on sRequest carries this
            // machine filter until it is replaced further down.
            SelectResponse<List<Machine>> machineList = await GetMachinesAsync(sRequest);
            // Only a null result ends the run here; an empty list passes and simply leads to no
            // new backups.
            if (machineList.Result == null)
            {
                return ActionResponse.CreateErrorResponse("404", "No machines found for backup");
            }

            // Ids of every selected machine, including machines in branches that are not active.
            // The second pass uses these ids, so such machines get no new backup but their
            // existing backup rows are still followed up and pruned.
            var machineIds = machineList.Result.Select(m => m.MachineId).ToArray();
            // A fresh request is built so the machine filter now on sRequest is not applied to the
            // cluster lookup. Clusters are later matched to machines and backup rows by ServerId.
            List<Cluster> clusterInfo = await GetClustersByMachineIdsAsync(SelectRequest.FromRequest(aRequest), machineIds);
            if (clusterInfo == null)
            {
                return ActionResponse.CreateErrorResponse("404", "No clusters found");
            }
            // If the branch query gives null, the first pass is skipped and only existing backup
            // rows are processed.
            if (locations.Result != null)
            {
                for (int i = 0; i < locations.Result.Count; i++)
                {
                    // Only branches with StatusId 1 get new backups; machines are assigned to a
                    // branch by matching BranchId.
                    if (locations.Result[i].StatusId == 1)
                    {
                        Branch location = locations.Result[i];
                        List<Machine> lMachines = machineList.Result.FindAll(m => m.BranchId == location.BranchId).ToList();

                        if (lMachines != null)
                        {
                            for (int j = 0; j < lMachines.Count; j++)
                            {
                                // The body names the machine by its VMID and a storage target
                                // called "backup"; location and node travel separately in the
                                // options.
                                IDictionary<string, object> backupParams = new ExpandoObject();
                                backupParams["vmid"] = lMachines[j].VMID.ToString();
                                backupParams["storage"] = "backup";

                                // A machine whose server has no cluster ends the whole run, so
                                // later machines and the second pass are not reached.
                                Cluster cluster = clusterInfo.Find(c => c.ServerId == lMachines[j].ServerId);

                                if (cluster == null)
                                {
                                    return ActionResponse.CreateErrorResponse("404", "No cluster selected in server of current machine");
                                }
                                // location is the cluster id and node the machine's host name. The
                                // same pair is sent twice: as option parameters and, serialized to
                                // one JSON string, as the single ParentResult entry.
                                ExecuteService executeParams = new ExecuteService()
                                {

                                    SetOptions = new SetApiOptions()
                                    {
                                        Parameters = new Dictionary<string, object>()
                                                    {
                                                        { "location",cluster.ClusterId.ToString()},
                                                        {"node",lMachines[j].HostName.ToString() }

                                                    }
                                    },
                                    ParentResult = new List<object>() { JsonSerializer.Serialize(
                                                       new Dictionary<string, object>()
                                                        {
                                                            { "location",cluster.ClusterId.ToString()},
                                                            {"node",lMachines[j].HostName.ToString() }
                                                        } ) },
                                    PayLoad = backupParams as ExpandoObject
                                };



                                ActionResponse backupRes = await _integrationManager.ExecuteRequestByServiceCodeAsync(
                                              aRequest,
                                             "proxmoxdc_createbackup",
                                               executeParams);


                                // A failed call stops the run with the service message and the
                                // machine name.
                                if (backupRes.Status == ResponseStatus.Failure)
                                {
                                    return ActionResponse.CreateErrorResponse("404", backupRes.Message + "- in machine(" + lMachines[j].MachineName + ") backup intialization");
                                }
                                // The result is read as a JSON object. A missing "upid" key
                                // throws instead of returning an error response.
                                var backupResult = JsonSerializer.Deserialize<Dictionary<string, object>>(backupRes.Result.ToString());
                                // The run continues only when the exit status is exactly "OK"; a
                                // missing or empty status is treated as an error too, so this call
                                // must report a status.
                                string exitStatus = backupResult.TryGetValue("exitstatus", out object backupExitStatus) ? backupExitStatus.ToString() : null;

                                if (!string.IsNullOrEmpty(exitStatus))
                                {
                                    if (exitStatus != "OK")
                                    {
                                        return ActionResponse.CreateErrorResponse("404", exitStatus + " - in create machine backup");
                                    }

                                }
                                else
                                {

                                    return ActionResponse.CreateErrorResponse("404", "Exit status not found in create machine backup");
                                }


                                // The task id becomes the row's processid, which the second pass
                                // uses both to query the task and to find the row to update.
                                string processId = backupResult["upid"].ToString();



                                // The form is looked up again for each machine, with sRequest
                                // still holding the machine filter.
                                SelectResponse<Form> form = await _formManager.GetFormAsync(sRequest, "Bizgaze_WelviVia_Servers_MachinesBackups_App_MachinesBackups_CreateForm");
                                if (form.Status == ResponseStatus.Failure)
                                {
                                    return ActionResponse.CreateErrorResponse("404", "machines backup form doesnot exist");
                                }
                                // backupname is the machine name, an underscore and the UTC time
                                // as day, month, four-digit year, hour and minute, giving a
                                // twelve-digit suffix; two backups of one machine within the same
                                // minute get the same name.
                                IDictionary<string, object> formParams = new ExpandoObject();
                                formParams.Add("machineid", lMachines[j].MachineId);
                                formParams.Add("backupdate", DateTime.UtcNow);
                                formParams.Add("processid", processId);
                                formParams.Add("machinebackupid", 0);
                                formParams.Add("code", 0);
                                formParams.Add("backupname", lMachines[j].MachineName + "_" + DateTime.UtcNow.ToString("ddMMyyyyHHmm"));

                                // A failed save stops the run, but the backup task already started
                                // for this machine is not undone.
                                ActionResponse formRes = await _formManager.SaveDynamicFormAsync(aRequest, form.Result.FormId, formParams as ExpandoObject, null, 0, true);
                                if (formRes.Status == ResponseStatus.Failure)
                                {
                                    return ActionResponse.CreateErrorResponse("404", formRes.Message);
                                }
                            }

                        }


                    }
                }
            }
            // This machine filter replaces the earlier one, so every backup row of the selected
            // machines is read, including rows saved moments ago in the first pass.
            sRequest.Filter(Exp.In(MachineBackup.Property.MachineId.ToString(), machineIds));
            SelectResponse<List<MachineBackup>> machineBackups = await GetListAsync<MachineBackup>(sRequest);
            // Both are reassigned for each record before use, so these first empty instances are
            // never sent.
            ExecuteService executeParamsForTask = new ExecuteService();
            ExecuteService executeParamsForTaskLog = new ExecuteService();
            if (machineBackups.Result != null)
            {
                for (int i = 0; i < machineBackups.Result.Count; i++)
                {
                    MachineBackup machineBackup = machineBackups.Result[i];
                    // The row's own ServerId and HostName are used rather than the machine's; a
                    // row whose server has no cluster ends the whole pass with an error.
                    Cluster cluster = clusterInfo.Find(c => c.ServerId == machineBackup.ServerId);
                    if (cluster == null)
                    {
                        return ActionResponse.CreateErrorResponse("404", "No cluster selected in server of current machine");
                    }
                    // The status call takes the task id under the key "data", while the task-log
                    // call below passes it as "upid".
                    executeParamsForTask = new ExecuteService()
                    {
                        GetOptions = new GetApiOptions()
                        {
                            Parameters = new Dictionary<string, object>()
                                                    {
                                                        { "location",cluster.ClusterId.ToString()},
                                                        {"node",machineBackup.HostName.ToString() },
                                                        { "data",machineBackup.ProcessId.ToString()}

                                                    }
                        },
                        ParentResult = new List<object>() { JsonSerializer.Serialize(
                                                       new Dictionary<string, object>()
                                                        {
                                                             { "location",cluster.ClusterId.ToString()},
                                                             {"node",machineBackup.HostName.ToString() },
                                                            { "data",machineBackup.ProcessId.ToString()}
                                                        } ) },
                    };
                    ActionResponse taskRes = await _integrationManager.ExecuteRequestByServiceCodeAsync(
                                     aRequest,
                                    "proxmoxdc_gettaskstatusbyupid",
                                      executeParamsForTask);
                    // The task status comes back as a JSON object. Only a non-empty "OK" exit
                    // status moves on to reading the task log; a failed status call, a task still
                    // running (no exit status yet) or any other status skips the record without an
                    // error.
                    if (taskRes.Result == null)
                    {
                        continue;
                    }
                    var result = JsonSerializer.Deserialize<Dictionary<string, object>>((taskRes.Result).ToString());
                    string exitStatus = result.TryGetValue("exitstatus", out object taskExitStatus) ? taskExitStatus.ToString() : null;
                    if (!string.IsNullOrEmpty(exitStatus))
                    {
                        if (exitStatus == "OK")
                        {
                            executeParamsForTaskLog = new ExecuteService()
                            {
                                SetOptions = new SetApiOptions()
                                {
                                    Parameters = new Dictionary<string, object>()
                                                {
                                                    { "location",cluster.ClusterId.ToString()},
                                                    {"node",machineBackup.HostName.ToString() },
                                                    { "upid",machineBackup.ProcessId}

                                                }
                                },
                                ParentResult = new List<object>() { JsonSerializer.Serialize(
                                                    new Dictionary<string, object>()
                                                     {
                                                        { "location",cluster.ClusterId.ToString()},
                                                        {"node",machineBackup.HostName.ToString() },
                                                        { "upid",machineBackup.ProcessId}
                                                     }) },
                            };
                            ActionResponse taskLogRes = await _integrationManager.ExecuteRequestByServiceCodeAsync(
                            aRequest,
                           "proxmoxdc_gettasklog",
                             executeParamsForTaskLog);
                            if (taskLogRes.Result == null)
                            {
                                continue;
                            }
                            var resultLog = JsonSerializer.Deserialize<Dictionary<string, object>>((taskLogRes.Result).ToString());
                            // An empty log skips the record; the indexer throws if the log has no
                            // "data" key.
                            if (!string.IsNullOrEmpty(resultLog["data"].ToString()))
                            {
                                string backupFileName = string.Empty;
                                // The log text is split on "}," and the first piece with the
                                // archive-creation line is taken.
                                backupFileName = resultLog["data"].ToString().Split("},").FirstOrDefault(l => l.Contains("creating vzdump archive")) ?? string.Empty;
                                // If no piece has an archive-creation line, no file name is
                                // stored and no older backup is removed for this record.
                                if (backupFileName.Contains("creating vzdump archive"))
                                {
                                    // The name is cut from the first "/vzdump" onward, dropping
                                    // the directory and any text before it.
                                    var dumpIndex = backupFileName.IndexOf("/vzdump", 0);
                                    // Remove specified characters from the start of string
                                    backupFileName = backupFileName.Substring(dumpIndex);
                                    var index = backupFileName.IndexOf(".zst", 0);
                                    // Starting at 1 drops the leading slash, and index + 3
                                    // characters end on the "t" of ".zst". For the piece
                                    // "/vzdump-a.zst'" the index is 9, so Substring(1, 12) gives
                                    // "vzdump-a.zst".
                                    backupFileName = backupFileName.Substring(1, index + 3);
                                    //save backupfilename in table
                                    Update update = new Update("bizgazewelvivia_machinebackups").Value("backupfilename", backupFileName).
                                    Where(Exp.Eq("processid", machineBackup.ProcessId));
                                    // The row is matched by processid, not by id. A task that has
                                    // finished is seen again on every later run, so the same name
                                    // is written again each time.
                                    ActionResponse updateRes = await _repository.ExecuteAsync(aRequest, update);
                                    if (updateRes.Status == ResponseStatus.Failure)
                                    {
                                        return ActionResponse.CreateErrorResponse("404", updateRes.Message);
                                    }
                                    //proc to remove old backupfile
                                    Exp filter = !Exp.Eq(MachineBackup.Property.ProcessId.ToString(), machineBackup.ProcessId) & Exp.Eq(MachineBackup.Property.MachineId.ToString(), machineBackup.MachineId) &
                                        !Exp.Ge(MachineBackup.Property.MachineBackupId.ToString(), machineBackup.MachineBackupId);
                                    // The filter keeps rows of the same machine with another
                                    // process id and a MachineBackupId below this row's, since
                                    // !Exp.Ge is a strict less-than: for row 7, rows 3 and 5 match
                                    // but 9 does not. It replaces the previous filter on the
                                    // shared request; the list being looped over was read earlier
                                    // and is not affected.
                                    sRequest.Filter(filter);
                                    // Only a single older record of the machine (a lower id) is
                                    // fetched per completed task. If
                                    // there are several older backups, more runs are needed to
                                    // remove them all.
                                    SelectResponse<MachineBackup> oldBackupInfo = await GetSingleAsync<MachineBackup>(sRequest);
                                    if (oldBackupInfo.Result != null)
                                    {
                                        // Only an older row with a stored file name leads to a
                                        // delete call; a row whose archive name was never recorded
                                        // is left for a later run.
                                        if (!string.IsNullOrEmpty(oldBackupInfo.Result.BackupFileName))
                                        {
                                            // The volume to delete is the older row's stored file
                                            // name, on the current row's node and cluster.
                                            ExecuteService executeParamsForDelBackup = new ExecuteService()
                                            {
                                                SetOptions = new SetApiOptions()
                                                {
                                                    Parameters = new Dictionary<string, object>()
                                                {
                                                    { "location",cluster.ClusterId.ToString()},
                                                    {"node",machineBackup.HostName.ToString() },
                                                    { "volume",oldBackupInfo.Result.BackupFileName}

                                                }
                                                },
                                                ParentResult = new List<object>() { JsonSerializer.Serialize(
                                                    new Dictionary<string, object>()
                                                     {
                                                        { "location",cluster.ClusterId.ToString()},
                                                        {"node",machineBackup.HostName.ToString() },
                                                        { "volume",oldBackupInfo.Result.BackupFileName}
                                                     } ) },

                                            };

                                            ActionResponse delBackupRes = await _integrationManager.ExecuteRequestByServiceCodeAsync(
                                                                                                 aRequest,
                                                                                                "proxmoxdc_deletebackup",
                                                                                                  executeParamsForDelBackup);
                                            // The older row's database records are removed only
                                            // when the delete call returns a result, keyed on that
                                            // row's process id; the run goes on whatever the
                                            // procedure returns.
                                            if (delBackupRes.Result != null)
                                            {
                                                var delBackupResult = JsonSerializer.Deserialize<Dictionary<string, object>>((delBackupRes.Result).ToString());
                                                List<Parameter> parameters = new List<Parameter>();
                                                parameters.Add(new Parameter("p_processid", oldBackupInfo.Result.ProcessId));

                                                ActionResponse delRes = await _repository.ExecuteProcedureAsync(aRequest, "proc_deletemachinebackups", parameters);
                                            }

                                        }


                                    }



                                }

                            }
                        }
                    }
                }
            }

            // This reply is also given when no branch was active or no task had finished; skipped
            // records do not change it.
            return ActionResponse.CreateSuccessResponse("200", "Machines Backup Enrolled successfully");
        }
       
        
    }
}
