/*
 * Moves a hired machine, or an order, to the stage that matches a status id, through two action
 * methods. When a machine goes to the delete status for the first time, a release runs before the
 * machine's own stage change. That release returns the machine's cores, RAM, storage and private
 * and public IPs to their pools and stamps its deletion date. It also credits unused rent to the
 * owner's wallet while the due date is still ahead, detaches the machine from its firewall group
 * through an integration service, and moves the order's invoice stage. Every write shares one
 * request transaction, and each step checks its response: on failure it rolls back only when this
 * call started the transaction, and otherwise commits on the same condition at the end. The order
 * method finds the stage for a status and writes the stage and status straight onto the order row.
 */
using Bizgaze.Transact.Orders.Infos;
using Bizgaze.Transact.Orders.Requests;
using Bizgaze.Transact.Orders.Managers;
using Bizgaze.Transact.Wallets.Infos;
using Welvivia.Enums;
using Welvivia.Infos;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Unibase.Data.Expressions;
using Unibase.Data.Sql;
using Unibase.Platform.Data;
using Unibase.Platform.DataSources.Attributes;
using Unibase.Platform.Apps.Managers;
using Unibase.Platform.Apps.Infos;
using Unibase.Platform.Managers;
using Unibase.Platform.Apps.Requests;
using Unibase.Helpers.FileHelper;

namespace Welvivia.Managers
{
    using System.Dynamic;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using Unibase.Data;
    using Unibase.Platform.Integrations.Managers;
    using Unibase.Platform.Integrations.Requests;
    using Bizgaze.Transact.Wallets.Managers;

    internal partial class WelviviaManager : BaseManager, IWelviviaManager
    {
        #region "Actions"
        /// <summary>
        /// This api is used to update machine stage.
        /// </summary>
        [ActionMethod(UniqueName = "galmelio_welvivia_servers_updatemachinestage", MethodName = "updatemachinestage", ModuleName = "machines", PackageName = "welvivia", ApiName = "Update Machine Stage", Description = "To Update Machine Stage", AppName = "hireserver", ParamName1 = "machineid", ParamName2 = "statusid")]
        public async Task<ActionResponse> UpdateMachineStageAsync(ActionRequest request, long MachineId, int StatusId)
        {
            // Holds column-to-value pairs for the next update. It is replaced with a new
            // dictionary before each table, so values meant for one table are never written into
            // another.
            var updateValues = new Dictionary<string, object>();
            // A select request built from the action request and used for every lookup below.
            // Writes go through the action request itself so they join its transaction.
            SelectRequest sRequest = SelectRequest.FromRequest(request);

            // The machine and stage lookups run before the transaction opens, so a missing machine
            // or stage returns an error with nothing to roll back.
            SelectResponse<Machine> machineInfo = await GetMachineByMachineIdAsync(sRequest, MachineId);
            if (machineInfo.Result == null)
            {
                return ActionResponse.CreateErrorResponse("404", "Machine info does not exists");
            }

            // Finds the target stage from the machine's installed app and the requested status id,
            // and takes the first stage found for that status.
            var stageInfo = await _stageManager.GetFirstStageAsync(sRequest, machineInfo.Result.InstalledAppId, StatusId);
            if (stageInfo.Result == null)
            {
                return ActionResponse.CreateErrorResponse("404", "Stage info does not exists");
            }

            // Opens or joins a transaction. StartedLocal is true only when this call began it, so
            // the rollbacks and the commit below run only then, and an outer caller keeps control
            // of its own transaction.
            using (RequestTransaction reqTran = await request.BeginTransactionAsync())
            {
                IDmlQuery update = new Update("");
                // Each step below replaces this with its own result before checking the status.
                ActionResponse response = new ActionResponse();

                // Only the delete status triggers the release of resources; every other status
                // goes straight to the machine stage change.
                if (StatusId == (int)MachineStatus.Delete)
                {
                    // Skips the release when the current stage name already equals the Delete enum
                    // name. Calling delete twice therefore does not return the same cores, IPs and
                    // storage to the pools a second time.
                    if (machineInfo.Result.StageName != MachineStatus.Delete.ToString())
                    {
                        var serverInfo = await GetServerByServerIdAsync(SelectRequest.FromRequest(request), machineInfo.Result.ServerId);
                        if (serverInfo.Result == null)
                        {
                            if (reqTran.StartedLocal)
                            {
                                await request.RollbackTransactionAsync(); 
                            }
                            return ActionResponse.CreateErrorResponse("404", "Server info does not exists");

                        }
                        // Gives capacity back to the server. For example, AvailCores 10,
                        // AllottedCores 6 and a machine with NoOfBlocks 2 become 12 available and
                        // 4 allotted.
                        updateValues.Add(Server.Property.AvailCores.ToString(), (serverInfo.Result.AvailCores + machineInfo.Result.NoOfBlocks));
                        updateValues.Add(Server.Property.AllottedCores.ToString(), (serverInfo.Result.AllottedCores - machineInfo.Result.NoOfBlocks));
                        // Machine RAM is divided by 1024 before it is added to the server's Ram,
                        // so a machine with 2048 adds 2, and the server figure is in a unit 1024
                        // times the machine's.
                        updateValues.Add(Server.Property.Ram.ToString(), (serverInfo.Result.RAM + (machineInfo.Result.RAM / 1024m)));
                        updateValues.Add(Server.Property.Storage.ToString(), (serverInfo.Result.Storage + machineInfo.Result.Storage));


                        // The update is keyed by the id on the fetched server row, which was
                        // looked up by the machine's ServerId.
                        update = new Update("bizgazewelvivia_servers")
                                   .Values(updateValues)
                                   .Where(Exp.Eq(Server.Property.ServerId.ToString(), serverInfo.Result.ServerId));

                        // Runs through the action request, so the update belongs to the open
                        // transaction and is undone by a rollback.
                        response = await _repository.ExecuteAsync(request, update);
                        if (response.Status == ResponseStatus.Failure)
                        {
                            if (reqTran.StartedLocal)
                            {
                                await request.RollbackTransactionAsync(); 
                            }
                            return ActionResponse.CreateErrorResponse("404", "Failed to update machine");
                        }

                        updateValues = new Dictionary<string, object>();
                        // Frees the private IP by setting its machine and user links to 0 and
                        // marking it Available, so the pool can hand it out again.
                        updateValues.Add(IPPool.Property.MachineId.ToString(), 0);
                        updateValues.Add(IPPool.Property.UserId.ToString(), 0);
                        updateValues.Add(IPPool.Property.IpStatus.ToString(), (int)IPStatus.Available);

                        update = new Update("bizgazewelvivia_ippool")
                                   .Values(updateValues)
                                   .Where(Exp.Eq(IPPool.Property.IPPoolId.ToString(), machineInfo.Result.IpPoolId));

                        response = await _repository.ExecuteAsync(request, update);
                        if (response.Status == ResponseStatus.Failure)
                        {
                            if (reqTran.StartedLocal)
                            {
                                await request.RollbackTransactionAsync();
                            }
                            return ActionResponse.CreateErrorResponse("404", "Failed to update private ip");
                        }

                        updateValues = new Dictionary<string, object>();
                        // Releases the public IP row named by the machine's PublicIpId in the same
                        // way as the private IP.
                        updateValues.Add(PublicIP.Property.MachineId.ToString(), 0);
                        updateValues.Add(PublicIP.Property.UserId.ToString(), 0);
                        updateValues.Add(PublicIP.Property.IpStatus.ToString(), (int)IPStatus.Available);

                        update = new Update("bizgazewelvivia_publicips")
                                   .Values(updateValues)
                                   .Where(Exp.Eq(PublicIP.Property.PublicIpId.ToString(), machineInfo.Result.PublicIpId));

                        response = await _repository.ExecuteAsync(request, update);
                        if (response.Status == ResponseStatus.Failure)
                        {
                            if (reqTran.StartedLocal)
                            {
                                await request.RollbackTransactionAsync();
                            }
                            return ActionResponse.CreateErrorResponse("404", "Failed to update public ip");
                        }

                        // Reads the storage pool row after the server and IP updates. If the row
                        // is missing, those updates are rolled back when the transaction is local.
                        DataTable sDt = await GetStorageByIdAsync(sRequest, machineInfo.Result.StorageId);
                        if (sDt == null || sDt.Rows.Count == 0)
                        {
                            if (reqTran.StartedLocal)
                            {
                                await request.RollbackTransactionAsync();
                            }

                            return ActionResponse.CreateErrorResponse("404", "No storage found wiht storage id:"+machineInfo.Result.StorageId.ToString());
                        }

                        // Convert.ToDecimal throws on DBNull, so both storage columns must hold
                        // values for the delete to continue.
                        decimal availStorage = Convert.ToDecimal(sDt.Rows[0]["availablestorage"]);
                        decimal consumedStorage = Convert.ToDecimal(sDt.Rows[0]["consumedstorage"]);

                        updateValues = new Dictionary<string, object>();
                        // Moves the machine's storage from consumed back to available, rounded to
                        // two places. Available 100.50, consumed 49.50 and machine Storage 20 give
                        // 120.50 and 29.50.
                        updateValues.Add("availablestorage", Math.Round((availStorage + machineInfo.Result.Storage),2));
                        updateValues.Add("consumedstorage", Math.Round((consumedStorage - machineInfo.Result.Storage),2));

                        update = new Update("bizgazewelvivia_storages")
                                   .Values(updateValues)
                                   .Where(Exp.Eq("storageid", machineInfo.Result.StorageId));

                        response = await _repository.ExecuteAsync(request, update);
                        if (response.Status == ResponseStatus.Failure)
                        {
                            if (reqTran.StartedLocal)
                            {
                                await request.RollbackTransactionAsync();
                            }
                            return ActionResponse.CreateErrorResponse("404", "Failed to update storage");
                        }

                        updateValues = new Dictionary<string, object>();
                        // Records the deletion as a UTC timestamp; the machine row itself is kept.
                        updateValues.Add(Machine.Property.DeletedDate.ToString(), DateTime.UtcNow);

                        update = new Update("bizgazewelvivia_machines")
                                   .Values(updateValues)
                                   .Where(Exp.Eq(Machine.Property.MachineId.ToString(), machineInfo.Result.MachineId));

                        // Failure here rolls back the server, IP and storage releases made above
                        // when this call owns the transaction.
                        response = await _repository.ExecuteAsync(request, update);
                        if (response.Status == ResponseStatus.Failure)
                        {
                            if (reqTran.StartedLocal)
                            {
                                await request.RollbackTransactionAsync();
                            }
                            return ActionResponse.CreateErrorResponse("404", "Failed to update machine");
                        }



                        // Credits happen only while the due date is still in the future; once it
                        // has passed, nothing is refunded and the delete continues.
                        if (machineInfo.Result.DueDate > DateTime.UtcNow)
                        {
                            //The below code are for auditing
                            ExecuteService es = new ExecuteService();
                            dynamic esPayLoad = new ExpandoObject();
                            // The audits service is queried by the machine's VersionGuid. A failed
                            // call or a null result aborts the whole delete.
                            esPayLoad.refguid = machineInfo.Result.VersionGuid.ToString();
                            es.PayLoad = esPayLoad;

                            response = await _integrationManager.ExecuteRequestByServiceCodeAsync(request, "audits_getaudits", es);
                            if (response.Status != ResponseStatus.Success || response.Result == null)
                            {
                                if (reqTran.StartedLocal)
                                {
                                    await request.RollbackTransactionAsync();
                                }
                                return ActionResponse.CreateErrorResponse("404", response.Message);
                            }

                            // A case-sensitive substring test on the whole result text. If "Start"
                            // appears anywhere the prorated branch runs; otherwise the full amount
                            // is refunded.
                            if (!response.Result.ToString().Contains("Start"))
                            {
                                var walletinfo = await GetWalletByWalletIdAsync(sRequest, machineInfo.Result.WalletId);
                                if (walletinfo.Result == null)
                                {
                                    if (reqTran.StartedLocal)
                                    {
                                        await request.RollbackTransactionAsync();
                                    }
                                    return ActionResponse.CreateErrorResponse("404", "Wallet info doesn't exists");
                                }

                                // The full refund is order amount plus tax, so 900 and 100 credit
                                // 1000, with redeemvalue 0.
                                dynamic walletPayload = new ExpandoObject();
                                walletPayload.walletgroupid = walletinfo.Result.WalletGroupId;
                                walletPayload.walletpayouttype = (int)WalletDebitReasons.PaymentToOrder;
                                walletPayload.orderamount = machineInfo.Result.OrderAmount + machineInfo.Result.TaxAmount;
                                walletPayload.contactid = walletinfo.Result.ContactId;
                                walletPayload.paymentdescription = "Amount credited to the wallet after machine deletion";
                                walletPayload.redeemvalue = 0;

                                // Passes the original action request so the wallet update shares
                                // the transaction.
                                var walletRes = await UpdateWalletAmountAsync(request, walletPayload as ExpandoObject);
                                if (walletRes.Status == ResponseStatus.Failure)
                                {
                                    if (reqTran.StartedLocal)
                                    {
                                        await request.RollbackTransactionAsync();
                                    }
                                    return ActionResponse.CreateErrorResponse("404", walletRes.Message);
                                }
                            }
                            else
                            {
                                //The below code are to calculate the amount for how many remaining days are there to credit amount to the wallet
                                TimeSpan diffDays = machineInfo.Result.DueDate - DateTime.UtcNow;

                                // The tenure row supplies noofdays. A missing row aborts the
                                // delete even when less than a day remains and nothing would be
                                // credited.
                                var tenureres = await GetTenureTypeByIdAsync(sRequest, machineInfo.Result.TenureTypeId);
                                if (tenureres.Result == null || tenureres.Result.Rows.Count == 0)
                                {
                                    if (reqTran.StartedLocal)
                                    {
                                        await request.RollbackTransactionAsync();
                                    }
                                    return ActionResponse.CreateErrorResponse("404", "Invalid tenure");
                                }

                                // TimeSpan.Days counts whole days only, so 10 days and 20 hours
                                // gives 10. Under one remaining day, no credit is made and the
                                // delete still proceeds.
                                if (diffDays.Days > 0)
                                {

                                    // The per-day price divides order plus tax by noofdays + 1 and
                                    // rounds to two places. For example, 1000 over 29 + 1 = 30
                                    // days is 33.33, and 10 remaining days credit 333.30.
                                    decimal perDayPrice = decimal.Round((machineInfo.Result.OrderAmount + machineInfo.Result.TaxAmount) / (Convert.ToInt32(tenureres.Result.Rows[0]["noofdays"]) + 1), 2);
                                    decimal amount = perDayPrice * diffDays.Days;

                                    var walletinfo = await GetWalletByWalletIdAsync(sRequest, machineInfo.Result.WalletId);
                                    if (walletinfo.Result == null)
                                    {
                                        if (reqTran.StartedLocal)
                                        {
                                            await request.RollbackTransactionAsync();
                                        }
                                        return ActionResponse.CreateErrorResponse("404", "Wallet info doesn't exists");
                                    }

                                    dynamic walletPayload = new ExpandoObject();
                                    walletPayload.walletpayouttype = (int)WalletDebitReasons.PaymentToOrder;
                                    walletPayload.walletgroupid = walletinfo.Result.WalletGroupId;
                                    walletPayload.orderamount = amount;
                                    walletPayload.contactid = walletinfo.Result.ContactId;
                                    walletPayload.paymentdescription = "Amount credited to the wallet after machine deletion";
                                    // The per-day price travels as redeemvalue, and the prorated
                                    // total as orderamount.
                                    walletPayload.redeemvalue = perDayPrice;

                                    var walletRes = await UpdateWalletAmountAsync(request, walletPayload as ExpandoObject);
                                    if (walletRes.Status == ResponseStatus.Failure)
                                    {
                                        if (reqTran.StartedLocal)
                                        {
                                            await request.RollbackTransactionAsync();
                                        }
                                        return ActionResponse.CreateErrorResponse("404", walletRes.Message);
                                    }
                                }
                            }
                        }

                        //To Remove Machine From FirewallGroup
                        Select select = new Select().
                            Columns("fw.groupname," +
                            "fw.description," +
                            "fw.firewallgroupid")
                            .From("bizgazewelvivia_machines m")
                            .InnerJoin(" bizgazewelvivia_firewallgroups fw", Exp.EqColumns("m.firewallgroupid", " fw.firewallgroupid"))
                            .Where("m.machineid", machineInfo.Result.MachineId);

                        List<Parameter> p1 = new List<Parameter>();
                        p1.Add(new Parameter("m.machineid", machineInfo.Result.MachineId));
                        // Only the first joined row is used. A machine with no firewall group
                        // yields no rows, and the firewall step is skipped.
                        DataTable fgdt = await GetDataTableAsync(sRequest, select, p1);

                        if (fgdt != null && fgdt.Rows.Count > 0)
                        {
                            // Built through IDictionary so keys can be added by name, then handed
                            // over as the ExpandoObject it is.
                            IDictionary<string, object> esPayLoad = new ExpandoObject();
                            esPayLoad.Add("groupname", fgdt.Rows[0]["groupname"].ToString());
                            esPayLoad.Add("description", fgdt.Rows[0]["description"].ToString());
                            esPayLoad.Add("firewallgroupid", fgdt.Rows[0]["firewallgroupid"]);

                            // machinesremoved and machinesadded are sent as JSON text, not as
                            // lists: machine 42 gives ["42"] for removed and ["0"] for added.
                            List<string> rm = new List<string>();
                            List<string> ad = new List<string>();
                            ad.Add("0");
                            rm.Add(machineInfo.Result.MachineId.ToString());
                            string rmjson = System.Text.Json.JsonSerializer.Serialize(rm);
                            string adjson = System.Text.Json.JsonSerializer.Serialize(ad);
                            esPayLoad.Add("machinesremoved", rmjson);
                            esPayLoad.Add("machinesadded", adjson);

                            var rr = new ExecuteService();
                            rr.PayLoad = esPayLoad as ExpandoObject;
                            // Only an explicit Failure status aborts here, whereas the audit call
                            // also rejects a null result.
                            response = await _integrationManager.ExecuteRequestByServiceCodeAsync(request, "hireserverinternal_createfirewallgroups", rr);
                            if (response.Status == ResponseStatus.Failure)
                            {
                                if (reqTran.StartedLocal)
                                {
                                    await request.RollbackTransactionAsync();
                                }
                                return ActionResponse.CreateErrorResponse("404", response.Message);
                            }

                        }

                        //To Update The Invoice stage
                        var invoiceSelect = new Select("bizgazetransact_invoices").Columns("orderid,invoiceid,versionguid,installedappid,stageid,lastupdateddate,createddate").Where(Exp.Eq("orderid", machineInfo.Result.OrderId));
                        // Parameters come from the select itself under the default dialect, so the
                        // orderid filter is bound.
                        DataTable dt = await GetDataTableAsync(sRequest, invoiceSelect, invoiceSelect.GetParameters(SqlDialect.Default()));
                        // Only the first invoice row is moved. An order without an invoice skips
                        // this step.
                        if (dt != null && dt.Rows.Count != 0)
                        {
                            // The invoice's target is the first stage for status id 6 in the
                            // invoice's own installed app. The old stage is read from the invoice
                            // row.
                            var finstageres = await _stageManager.GetFirstStageAsync(sRequest, Convert.ToInt64(dt.Rows[0]["installedappid"].ToString()), 6);
                            ChangeStage invoiceStageChange = new ChangeStage
                            {
                                StageId = finstageres.Result.StageId,  // Target Stage
                                VersionGuid = dt.Rows[0]["versionguid"].ToString(),
                                InstalledAppId = Convert.ToInt64(dt.Rows[0]["installedappid"].ToString()),
                                OldStageId = Convert.ToInt64(dt.Rows[0]["stageid"].ToString()),
                            };
                            // Moves the invoice through the stage manager, the same way the
                            // machine itself is moved below.
                            response = await _stageManager.ChangeStageAsync(request, invoiceStageChange);
                            if (response.Status == ResponseStatus.Failure)
                            {
                                // Rollback transaction on failure
                                if (reqTran.StartedLocal)
                                {
                                    await request.RollbackTransactionAsync();
                                }
                                return ActionResponse.CreateErrorResponse("404", response.Message + "in Invoice stage updatation");
                            }
                        }
                    }
                }

                //Machine stage updating
                ChangeStage changestage = new ChangeStage
                {
                    OldStageId = machineInfo.Result.StageId,
                    StageId = stageInfo.Result.StageId,  // Target Stage
                    VersionGuid = machineInfo.Result.VersionGuid,
                    InstalledAppId = machineInfo.Result.InstalledAppId
                };

                // Runs for every status, after any delete release, so a failure here also undoes
                // that release when the transaction is local.
                var stageResponse = await _stageManager.ChangeStageAsync(request, changestage);
                if (stageResponse.Status == ResponseStatus.Failure)
                {
                    // Rollback transaction on failure
                    if (reqTran.StartedLocal)
                    {
                        await request.RollbackTransactionAsync();
                    }
                    return ActionResponse.CreateErrorResponse("404", stageResponse.Message + "in machine stage updatation");
                }


                // An exact, case-sensitive match on the target stage name. Only that stage gets
                // onholdeddate set to the current UTC time.
                if (stageInfo.Result.StageName == "Onhold")
                {
                    DateTime onholdeddate = DateTime.UtcNow;
                    update = new Update("bizgazewelvivia_machines")
                                    .Value("onholdeddate", onholdeddate)
                                    .Where(Exp.Eq("machineid", machineInfo.Result.MachineId));

                    response = await _repository.ExecuteAsync(request, update);
                    if (response.Status == ResponseStatus.Failure)
                    {
                        if (reqTran.StartedLocal)
                        {
                            await request.RollbackTransactionAsync();
                        }
                        return ActionResponse.CreateErrorResponse("404", response.Message);
                    }
                }

                // Commits only when this call started the transaction; otherwise the outer owner
                // commits or rolls back. Leaving the using block disposes the handle.
                if (reqTran.StartedLocal)
                {
                    await request.CommitTransactionAsync();
                }

            }

            // Reached only when no earlier step returned an error.
            return ActionResponse.CreateSuccessResponse("200", "Machine stage updated successfully");

        }

        /// <summary>
        /// This method is used UpdateMachineOrderStage .
        /// </summary>
        /// <param name="request"></param>
        /// <param name="OrderId"></param>
        /// <param name="OrderStatusId"></param>
        /// <returns></returns>
        [ActionMethod(UniqueName = "galmelio_welvivia_servers_updatemachinestage_orders", MethodName = "updatemachineorderstage", ModuleName = "machines", PackageName = "welvivia", ApiName = "Update Order Stage", Description = "To Update  Order Stage", AppName = "hireserver", ParamName1 = "orderid", ParamName2 = "orderstatus")]
        public async Task<ActionResponse> UpdateMachineOrderStageAsync(ActionRequest request, long OrderId, int OrderStatusId)
        {
            // A zero order id or status id is rejected before any transaction opens or any lookup
            // runs.
            if (OrderId == 0 || OrderStatusId == 0)
            {
                return ActionResponse.CreateErrorResponse("404", "Invalid order or orderstatus");
            }

            using (RequestTransaction reqTran = await request.BeginTransactionAsync())
            {
                var requests = SelectRequest.FromRequest(request);
                // The order lookup runs inside the transaction, so a missing order triggers a
                // rollback when this call started it.
                var ordInfo = await _orderManager.GetOrderAsync(requests, OrderId);
                if (ordInfo.Result == null)
                {
                    if (reqTran.StartedLocal)
                    {
                        await request.RollbackTransactionAsync();
                    }
                    return ActionResponse.CreateErrorResponse("404", "Order info does not exists");
                }

                // The target is the first stage for the status id in the order's installed app.
                var stageInfo = await _stageManager.GetFirstStageAsync(requests, ordInfo.Result.InstalledAppId, OrderStatusId);
                if (stageInfo != null && stageInfo.Result != null)
                {
                    // Writes stageid and orderstatusid in one update keyed by the order id,
                    // straight onto the order row rather than through the stage manager.
                    Update update = new Update("bizgazetransact_orders")
                                    .Value("stageid", stageInfo.Result.StageId)
                                    .Value("orderstatusid", OrderStatusId)
                                    .Where(Exp.Eq("OrderId", ordInfo.Result.OrderId));
                    var result = await _repository.ExecuteAsync(request, update);
                    if (result.Status == ResponseStatus.Failure)
                    {
                        if (reqTran.StartedLocal)
                        {
                            await request.RollbackTransactionAsync();
                        }
                        return ActionResponse.CreateErrorResponse("404", result.Message);
                    }

                    if (reqTran.StartedLocal)
                    {
                        await request.CommitTransactionAsync();
                    }
                    // The message goes in the first argument, and no second value is given.
                    return ActionResponse.CreateSuccessResponse("Stage Updated Successfully", null);

                }
                else
                {
                    // Returned when no stage matches the status id for the order's installed app.
                    return ActionResponse.CreateErrorResponse("404", "Stage info not found");
                }
            }
        }
        #endregion
    }
}
