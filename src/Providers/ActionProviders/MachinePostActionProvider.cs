/*
 * Runs after a machine form is saved. It reads the submitted machine values and, for manual
 * machines, creates an order first. Unless the request is a reinstall, it marks the chosen private
 * and public IPs as taken by the machine and user, then subtracts the machine's cores, RAM and
 * storage from its server and storage rows. Most failures return an error response at once, which
 * skips all later steps. The request object is returned with the machine key only when it carries
 * a nonzero order id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using Welvivia.Infos;
using Welvivia.Managers;
using Unibase.Data;
using Unibase.Data.Expressions;
using Unibase.Data.Sql;
using Unibase.Dependency;
using Unibase.Platform.Data;
using Unibase.Platform.Forms.Providers;
using Unibase.Platform.Keys;
using Unibase.Platform.Managers;

namespace WelviVia.Providers.ActionProviders
{
    /// <summary>
    /// Form action provider that is looked up by UniqueId and runs through ExecuteAsync.
    /// </summary>
    public class MachinePostActionProvider : BaseManager, IFormActionProvider
    {
        public string ControllerClass => "WelviVia.Providers.ActionProviders.MachinePostActionProvider";
        public string FormActionName => "Create Machine PostAction";
        public string Description => "CreateMachinePostAction_Welvivia";
        public UniqueKey UniqueId => Welvivia.Resources.ActionProviders.CreateMachine_PostAction;
        public int ActionType => 2;
        /// <summary>
        /// The list of applied apps holds only the key that is also used as UniqueId.
        /// </summary>
        public List<UniqueKey> AppliedApps => new List<UniqueKey> { Welvivia.Resources.ActionProviders.CreateMachine_PostAction };

        /// <summary>
        /// Each required key is read with ToString and then converted, so a missing key, a null
        /// value or unparsable text throws instead of returning an error response.
        /// </summary>
        public async Task<ActionResponse<FormActionResponse>> ExecuteAsync(ActionRequest request, FormActionProviderObject providerObject)
        {
            var sRequest = SelectRequest.FromRequest(request);
            var _welviviaManager = DependencyConfig.Resolve<IWelviviaManager>();
            IDictionary<string, object> requestObject = providerObject.RequestObject;
            // The cast with as gives null when RequestObj is not a string-keyed dictionary, and
            // the first read after it then throws.
            IDictionary<string, dynamic> macObj = requestObject["RequestObj"] as IDictionary<string, dynamic>;
            bool isManual = Convert.ToBoolean(macObj["ismanual"].ToString());
            long ipPoolId = Convert.ToInt64(macObj["ippoolid"].ToString());
            long publicIpId = Convert.ToInt64(macObj["publicipid"].ToString()); ;
            long serverId = Convert.ToInt64(macObj["serverid"].ToString());
            decimal ramSize = Convert.ToDecimal(macObj["ram"].ToString());
            decimal storageSize = Convert.ToDecimal(macObj["storage"].ToString());
            int numberOfBlocks = Convert.ToInt32(macObj["noofblocks"].ToString());
            var isReInstall = false;
            // The isreinstall flag is optional and stays false when absent.
            if (macObj.ContainsKey("isreinstall"))
            {
                isReInstall = Convert.ToBoolean(macObj["isreinstall"].ToString());
            }
            if (isManual)
            {
                // The saved record's primary key is written into the request object before order
                // creation, so the order call sees the machine id and the same object is returned
                // at the end.
                macObj["machineid"] = providerObject.DefaultPKValue;
                var orderResult = await _welviviaManager.CreateMachineOrderAsync(request, macObj as ExpandoObject);
                if (orderResult.Status == ResponseStatus.Error)
                {
                    return ActionResponse<FormActionResponse>.CreateErrorResponse("0", orderResult.Message); ;
                }
            }
            long storageId = 0;
            // The storageid key is optional to read, but a missing or zero id still ends the
            // action with an error.
            if (macObj.ContainsKey("storageid"))
            {
                storageId = Convert.ToInt64(macObj["storageid"].ToString());
            }
            if (storageId == 0)
            {
                return ActionResponse<FormActionResponse>.CreateErrorResponse("0", "Invalid storage id");
            }
            // The storage row is checked before any IP or server update, so an unknown storage id
            // changes nothing.
            var sDt = await _welviviaManager.GetStorageByIdAsync(sRequest, storageId);
            if (sDt == null || sDt.Rows.Count == 0)
                return ActionResponse<FormActionResponse>.CreateErrorResponse("0", "No storage found with storage id:" + storageId);
            if (!isReInstall)
            {
                //if update instance modal, it was already updated while deletion stage
                var serverInfo = await _welviviaManager.GetServerByServerIdAsync(sRequest, serverId);
                //update ips
                var updateValues = new Dictionary<string, object>();
                // The same status value and owner fields are written to both the private pool row
                // and the public IP row.
                updateValues.Add(IPPool.Property.IpStatus.ToString(), 6);
                updateValues.Add(IPPool.Property.MachineId.ToString(), providerObject.DefaultPKValue);
                updateValues.Add(IPPool.Property.UserId.ToString(), Convert.ToInt64(macObj["userid"].ToString()));
                var query = new Update("bizgazewelvivia_ippool").Values(updateValues).Where(Exp.Eq(IPPool.Property.IPPoolId.ToString(), ipPoolId));
                var response = await _repository.ExecuteAsync(request, query);
                if (response.Status == ResponseStatus.Error)
                {
                    return ActionResponse<FormActionResponse>.CreateErrorResponse("404", response.Message); ;
                }
                updateValues = new Dictionary<string, object>();
                updateValues.Add(PublicIP.Property.IpStatus.ToString(), 6);
                updateValues.Add(PublicIP.Property.MachineId.ToString(), providerObject.DefaultPKValue);
                updateValues.Add(PublicIP.Property.UserId.ToString(), Convert.ToInt64(macObj["userid"].ToString()));
                query = new Update("bizgazewelvivia_publicips").Values(updateValues).Where(Exp.Eq(PublicIP.Property.PublicIpId.ToString(), publicIpId));
                response = await _repository.ExecuteAsync(request, query);
                if (response.Status == ResponseStatus.Error)
                {
                    return ActionResponse<FormActionResponse>.CreateErrorResponse("404", response.Message); ;
                }
                updateValues = new Dictionary<string, object>();
                // Server totals are shifted by the machine's size. With 16 available and 4
                // allotted cores and 2 blocks, the result is 14 and 6. A ram value of 2048 removes
                // 2 from the server RAM, and storage is subtracted unchanged.
                updateValues.Add(Server.Property.AvailCores.ToString(), serverInfo.Result.AvailCores - numberOfBlocks);
                updateValues.Add(Server.Property.AllottedCores.ToString(), serverInfo.Result.AllottedCores + numberOfBlocks);
                updateValues.Add(Server.Property.Ram.ToString(), serverInfo.Result.RAM - (ramSize / 1024));
                updateValues.Add(Server.Property.Storage.ToString(), serverInfo.Result.Storage - storageSize);
                query = new Update("bizgazewelvivia_servers").Values(updateValues).Where(Exp.Eq(Server.Property.ServerId.ToString(), serverInfo.Result.ServerId));
                response = await _repository.ExecuteAsync(request, query);
                // Storage figures come from the row loaded earlier, not from a fresh read.
                decimal assignedStorage = Convert.ToDecimal(sDt.Rows[0]["availablestorage"]);
                decimal consumedStorage = Convert.ToDecimal(sDt.Rows[0]["consumedstorage"]);
                updateValues = new Dictionary<string, object>();
                // With 500 available, 100 consumed and a storage size of 50, the row becomes 450
                // and 150, each rounded to two decimals.
                updateValues.Add("availablestorage", Math.Round((assignedStorage - storageSize), 2));
                updateValues.Add("consumedstorage", Math.Round((consumedStorage + storageSize), 2));
                query = new Update("bizgazewelvivia_storages").Values(updateValues).Where(Exp.Eq("storageid", storageId));
                response = await _repository.ExecuteAsync(request, query);
                if (response.Status == ResponseStatus.Error)
                {
                    return ActionResponse<FormActionResponse>.CreateErrorResponse("0", "Failed to update server");
                }
            }
            // The order id is checked only after the IP, server and storage updates, so a zero id
            // fails the action after those rows have already been changed.
            if (Convert.ToInt64(macObj["orderid"].ToString()) == 0)
            {
                return ActionResponse<FormActionResponse>.CreateErrorResponse("404", "Failed to create order");
            }
            // The returned object is the request object itself, including any machineid written
            // earlier.
            var obj = new FormActionResponse()
            {
                Obj = macObj as ExpandoObject,
                PkValue = providerObject.DefaultPKValue
            };
            return ActionResponse<FormActionResponse>.CreateSuccessResponse("200", obj);

        }
    }
}
