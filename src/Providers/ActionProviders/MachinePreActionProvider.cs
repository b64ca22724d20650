/*
 * Prepares a machine-creation form before it is saved, by filling derived values into the
 * submitted request object and refusing the save when a prerequisite is missing. ExecuteAsync
 * reads ids and counts from that object and sizes RAM and storage from the chosen block. It picks
 * private and public IPs unless entry is manual, checks the operating system, draws a numeric VM
 * id from the Machines app series and loads the server. When DefaultPKValue is zero and the
 * machine is neither manual nor bare metal, it chooses a storage and starts a restore-backup
 * integration call, keeping the returned task id. Several failure paths move a linked order to
 * stage 1 before returning the error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Threading.Tasks;
using Welvivia;
using Welvivia.Infos;
using Welvivia.Managers;
using Unibase.Dependency;
using Unibase.Platform.Apps.Managers;
using Unibase.Platform.Data;
using Unibase.Platform.Forms.Providers;
using Unibase.Platform.Integrations.Managers;
using Unibase.Platform.Integrations.Requests;
using Unibase.Platform.Keys;
using Unibase.Platform.Managers;
using Unibase.Platform.Series.Managers;
using Unibase.Data.Expressions;


namespace WelviVia.Providers.ActionProviders
{
    /// <summary>
    /// Form action provider whose identity members below are fixed values; AppliedApps holds the
    /// same key as UniqueId.
    /// </summary>
    public class MachinePreActionProvider : BaseManager, IFormActionProvider
    {
        public string ControllerClass => "WelviVia.Providers.ActionProviders.MachinePreActionProvider";

        public string FormActionName => "Create Machine PreAction";

        public string Description => "CreateMachinePreAction_Welvivia";

        public UniqueKey UniqueId => Resources.ActionProviders.CreateMachine_PreAction;

        public int ActionType => 1;

        public List<UniqueKey> AppliedApps => new List<UniqueKey>() { Resources.ActionProviders.CreateMachine_PreAction };

        /// <summary>
        /// Returns the edited request object as the success payload, or an error response at the
        /// first failed check, so any fields set before that check are not returned.
        /// </summary>
        public async Task<ActionResponse<FormActionResponse>> ExecuteAsync(ActionRequest request, FormActionProviderObject providerObject)
        {
            var sRequest = SelectRequest.FromRequest(request);
            var restoreResult = new ActionResponse();
            var dictObj = providerObject.RequestObject;
            var welviviaManager = DependencyConfig.Resolve<IWelviviaManager>();
            var seriesManager = DependencyConfig.Resolve<ISeriesManager>();
            var appManager = DependencyConfig.Resolve<IAppManager>();
            var integManager = DependencyConfig.Resolve<IIntegratorManager>();
            // Each field is read through ToString and Convert, so a value that does not parse as a
            // number throws rather than producing an error response.
            long serverId = Convert.ToInt64(dictObj["serverid"].ToString());
            long ipPoolId = Convert.ToInt64(dictObj["ippoolid"].ToString());
            long publicIpId = Convert.ToInt64(dictObj["publicipid"].ToString());
            long branchId = Convert.ToInt64(dictObj["branchid"].ToString());
            int machineType = Convert.ToInt32(dictObj["machinetype"].ToString());
            long osId = Convert.ToInt64(dictObj["operatingsystemid"].ToString());
            long blockId = Convert.ToInt64(dictObj["blockid"].ToString());
            int numberOfBlocks = Convert.ToInt32(dictObj["noofblocks"].ToString());
            long orderId = Convert.ToInt64(dictObj["orderid"].ToString());
            var blockData = await welviviaManager.GetBlockAsync(sRequest,blockId);
            // A block id that finds no block is refused before Rows[0] is read in the next lines.
            if (blockData.Status == ResponseStatus.Error) return ActionResponse<FormActionResponse>.CreateErrorResponse("404", blockData.Message);
            if (blockData.Result.Rows.Count == 0) return ActionResponse<FormActionResponse>.CreateErrorResponse("404", "Can not find block info");
            // Block RAM is multiplied by 1000, but storage is not; for example, 4 blocks of RAM
            // "2" and storage "50" give ram 8000.00 and storage 200.00.
            var ram = Math.Round(numberOfBlocks * Convert.ToDecimal(blockData.Result.Rows[0]["ram"].ToString()) * 1000,2);
            // This storageSize is also the minimum free space required when a storage is chosen
            // further down.
            var storageSize = Math.Round(numberOfBlocks * Convert.ToDecimal(blockData.Result.Rows[0]["storage"].ToString()),2);
            dictObj["ram"] = ram;
            dictObj["storage"] = storageSize;
            bool isManualEntry = Convert.ToBoolean(dictObj["ismanual"].ToString());
            var isBareMetal = false;
            // Machine type 2 is the only value treated as bare metal, and bare metal later skips
            // the storage lookup and restore call.
            if (machineType == 2) {
                isBareMetal = true;
            }
            dictObj["isbaremetal"] = isBareMetal;
            // With manual entry the submitted server and IP ids are used as given and only checked
            // for zero; otherwise they are picked here and written back.
            if (isManualEntry) {
                if (serverId == 0)
                    return ActionResponse<FormActionResponse>.CreateErrorResponse("0", "Server id can not be zero");
                if (ipPoolId == 0 || publicIpId == 0)
                    return ActionResponse<FormActionResponse>.CreateErrorResponse("0", "Public or private ip id can't be zero");
            } else {
                // These filters stay on sRequest for the IP picks only; the later lookups each
                // take a request of their own.
                sRequest.Filter(Exp.Eq(IPPool.Property.BranchId.ToString(), branchId));
                // The IP status condition is ANDed onto the branch filter, so the private IP pick
                // sees both.
                sRequest.Filter(sRequest.Filter() & Exp.Eq(IPPool.Property.IpStatus.ToString(), 5));
                var privateIpInfo = await welviviaManager.PickAvailableIPAsync(sRequest);
                if (privateIpInfo.Status == ResponseStatus.Error || privateIpInfo.Result == null) {
                    if (orderId != 0) {
                        var resultOrder = await welviviaManager.UpdateMachineOrderStageAsync(request, orderId, 1);
                    }
                    // When the service returns an empty message, a fixed text is used in its
                    // place.
                    return ActionResponse<FormActionResponse>.CreateErrorResponse("0", string.IsNullOrEmpty(privateIpInfo.Message) ? "Private IP not available" : privateIpInfo.Message);
                }
                // This adds a third condition to the same filter, so the public IP pick is limited
                // by branch, pool status and public IP status together.
                sRequest.Filter(sRequest.Filter() & Exp.Eq(PublicIP.Property.IpStatus.ToString(), 5));
                var publicIpInfo = await welviviaManager.PickAvailablePublicIpAsync(sRequest);
                if (publicIpInfo.Status == ResponseStatus.Error || publicIpInfo.Result == null) {
                    if (orderId != 0) {
                        var resultOrder = await welviviaManager.UpdateMachineOrderStageAsync(request, orderId, 1);
                    }
                    return ActionResponse<FormActionResponse>.CreateErrorResponse("0", string.IsNullOrEmpty(publicIpInfo.Message) ? "Publie IP not available" : publicIpInfo.Message);
                }

                // The picked ids replace whatever the form sent, and only on this automatic path.
                dictObj["ippoolid"] = privateIpInfo.Result.IPPoolId;
                dictObj["publicipid"] = publicIpInfo.Result.PublicIpId;
            }

            // A fresh request is built here instead of sRequest; the OS must exist and have a file
            // name, which the restore payload uses as its archive.
            var osInfo = await welviviaManager.GetOperatingSystemAsync(SelectRequest.FromRequest(request), osId);
            if (osInfo.Result == null) {
                return ActionResponse<FormActionResponse>.CreateErrorResponse("0", "Can not find operating system info");
            } else {
                if (string.IsNullOrEmpty(osInfo.Result.OSFileName))
                    return ActionResponse<FormActionResponse>.CreateErrorResponse("0", "Please update OS file name");
            }

            var installedAppInfo = await appManager.GetInstalledAppAsync(sRequest, "Bizgaze_WelviVia_Servers_Machines_App_Machines");
            if (installedAppInfo.Result == null) {
                return ActionResponse<FormActionResponse>.CreateErrorResponse("0", "Machines app not found");
            }
            var seriesInfo = await seriesManager.GetSeriesByInstallAppIdAsync(sRequest, installedAppInfo.Result.InstalledAppId);
            if (seriesInfo.Result == null || seriesInfo.Result.Count == 0) {
                return ActionResponse<FormActionResponse>.CreateErrorResponse("0", "Please configure server series");
            }
            // The first series configured for the installed Machines app is used, and the code is
            // generated for the current local time.
            var generatedSeries = await seriesManager.GenerateSeriesCodeForQueueAsync(request, seriesInfo.Result[0].SeriesId, DateTime.Now);
            if (generatedSeries.Result == null) {
                return ActionResponse<FormActionResponse>.CreateErrorResponse("0", "Error in generation of series code");
            }
            // The series code becomes the VM id, so a series that yields a non-numeric code makes
            // Convert throw here.
            var vmId = Convert.ToInt64(generatedSeries.Result.SeriesCode);
            dictObj["vmid"] = vmId;
            var serverInfo = await welviviaManager.GetServerByServerIdAsync(SelectRequest.FromRequest(request), serverId);
            if (serverInfo.Status == ResponseStatus.Error || serverInfo.Result == null)
                return ActionResponse<FormActionResponse>.CreateErrorResponse("0", string.IsNullOrEmpty(serverInfo.Message) ? "Can not find server info" : serverInfo.Message);
            // The storage choice, restore call and task id happen only when DefaultPKValue is
            // zero; otherwise the object is returned with the values set above.
            if (providerObject.DefaultPKValue == 0) {
                if (!isManualEntry && !isBareMetal)
                {
                    // Candidate storages belong to this server and have available storage at least
                    // the computed storageSize; the first row of the ordered result is taken.
                    var condition = Exp.Eq($"serverid", serverId) & Exp.Ge($"availablestorage", storageSize);
                    var query = new Unibase.Data.Sql.Select("bizgazewelvivia_storages").Columns("storagename,storageid").Where(condition).OrderBy("availablestorage", true);
                    var dt = await GetDataTableAsync(sRequest, query, query.GetParameters(Unibase.Data.Sql.SqlDialect.Default()));
                    if (dt == null || dt.Rows.Count == 0)
                    {
                        if (orderId != 0)
                        {
                            var resultOrder = await welviviaManager.UpdateMachineOrderStageAsync(request, orderId, 1);
                        }
                        return ActionResponse<FormActionResponse>.CreateErrorResponse("0", "No storage available in server : " + serverInfo.Result.ServerName);
                    }
                    dictObj["storageid"] = Convert.ToInt64(dt.Rows[0]["storageid"]);
                    // The cluster id is required because it is sent as the location option of the
                    // restore call.
                    var clusterInfo = await welviviaManager.GetClusterByServerIdAsync(SelectRequest.FromRequest(request), serverId);
                    if (clusterInfo == null || clusterInfo.Result == null)
                    {
                        return ActionResponse<FormActionResponse>.CreateErrorResponse("404", "No cluster selected in server of current machine");
                    }
                    // The payload names the VM id, the server host as node, the OS file as archive
                    // and the chosen storage name.
                    var service = new ExecuteService();
                    IDictionary<string, object> formObject = new ExpandoObject();
                    formObject["vmid"] = vmId;
                    formObject["node"] = serverInfo.Result.HostName;
                    formObject["archive"] = osInfo.Result.OSFileName;
                    formObject["storage"] = dt.Rows[0]["storagename"].ToString();
                    service.PayLoad = formObject as ExpandoObject;

                    var setApiOptions = new Dictionary<string, object>();
                    setApiOptions.Add("location", clusterInfo.Result.ClusterId.ToString());

                    service.SetOptions = new Unibase.Platform.DataSources.Requests.SetApiOptions
                    {
                        Parameters = setApiOptions
                    };
                    service.ParentResult = new List<object>();
                    // The same options are also passed as a serialized JSON string in
                    // ParentResult.
                    service.ParentResult.Add(System.Text.Json.JsonSerializer.Serialize(setApiOptions));
                    service.PayLoad = formObject as ExpandoObject;
                    restoreResult = await integManager.ExecuteRequestByServiceCodeAsync(request, "proxmoxdc_restorebackup", service);
                }else {
                    // Manual and bare-metal machines skip the restore, and marking success sends
                    // them down the success branch with no Result, so no task id is set.
                    restoreResult.Status = ResponseStatus.Success;
                }
                //get task id from restore execute service
                if (restoreResult.Status == ResponseStatus.Success)
                {
                    if (restoreResult.Result != null)
                    {
                        // The result is turned into a string and parsed as a JSON object whose
                        // "data" entry is kept as the task id; a result without "data" throws.
                        var result = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>($"{restoreResult.Result}");
                        dictObj["proxmoxtaskid"] = result["data"].ToString();
                    }
                }
                else
                {
                    // If moving the order to stage 1 fails, its message is returned instead of the
                    // restore error.
                    if (orderId != 0)
                    {
                        var resultOrder = await welviviaManager.UpdateMachineOrderStageAsync(request, orderId, 1);
                        if (resultOrder.Status == ResponseStatus.Error)
                        {
                            return ActionResponse<FormActionResponse>.CreateErrorResponse("0", resultOrder.Message);
                        }
                    }
                    return ActionResponse<FormActionResponse>.CreateErrorResponse("0", restoreResult.Message);
                }
            }
            
            // The "as" cast yields null when RequestObject is not an ExpandoObject, so the fields
            // written above reach the caller only when it is one.
            var actResponse = new FormActionResponse
            {
                Obj = dictObj as ExpandoObject,
                PkValue = providerObject.DefaultPKValue
            };
            return ActionResponse<FormActionResponse>.CreateSuccessResponse("200", actResponse);
        }
    }
}
