/*
 * Validates a machine-order request given as a loose key/value bag, then creates or reuses a sales
 * order and either starts machine creation in the background or returns a payment link for the
 * unpaid part. Each dependency (address, LOB, tenure type, currency, wallet group, branch, server,
 * item, price, branch manager) is looked up in turn, and the first missing one ends the call with
 * a "404" error response. The order, wallet and payment checks run inside one transaction, which
 * is committed or rolled back here only when it was started locally. The input dictionary is
 * changed in place and is later handed to the background task, so every key written back into it
 * decides what that task receives.
 */
using Welvivia.Enums;
using Welvivia.Infos;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using Unibase.Data.Expressions;
using Unibase.Dependency;
using Unibase.Platform.Data;
using Unibase.Platform.DataSources.Attributes;
using Unibase.Platform.Managers;
using Unibase.Platform.Reminders.Managers;

namespace Welvivia.Managers
{
    internal partial class WelviviaManager : BaseManager, IWelviviaManager
    {

        #region ActionMethod

        [ActionMethod(ApiName = "Create machine order", AppName = "hireserver", Description = "To create order and generate paymentlink",
            UniqueName = "bizgaze_welvivia_servers_createorder", MethodName = "createmachineorder", ModuleName = "machines", PackageName = "welvivia")]
        public async Task<ActionResponse> CreateMachineOrderAsync(ActionRequest request, ExpandoObject Obj)
        {
            // Filters added to this request for the server lookup stay on it, which is why a fresh
            // request is built again before the transaction.
            var sRequest = SelectRequest.FromRequest(request);
            var dictObj = (IDictionary<string, object>)Obj;
            // Required keys are read by direct indexing, so a missing key throws instead of
            // returning an error response, and a non-numeric value makes Convert throw; the only
            // optional keys are marketplaceid, description, serverid, userid, contactid, ismanual
            // and storageid.
            string machineName = dictObj["machinename"].ToString();
            var machineType = Convert.ToInt32(dictObj["machinetype"].ToString());
            var numberOfBlocks = Convert.ToInt32(dictObj["noofblocks"].ToString());
            var branchId = Convert.ToInt64(dictObj["branchid"].ToString());
            var osId = Convert.ToInt64(dictObj["operatingsystemid"].ToString());
            var itemId = Convert.ToInt64(dictObj["itemid"].ToString());
            var operatingSystemId = Convert.ToInt64(dictObj["operatingsystemid"].ToString());
            var orderId = Convert.ToInt64(dictObj["orderid"].ToString());
            var tenureTypeId = Convert.ToInt64(dictObj["tenuretypeid"].ToString());
            var username = dictObj["username"].ToString();
            var password = dictObj["password"].ToString();
            var sshkey = dictObj["sshkey"].ToString();
            var osiconpath = dictObj["osiconpath"].ToString();
            var branchiconpath = dictObj["icon"].ToString();
            var tempstatus = dictObj["tempstatus"].ToString();
            var branchname = dictObj["branchname"].ToString();
            var groupname = dictObj["groupname"].ToString();
            var operatingsystemname = dictObj["operatingsystemname"].ToString();
            var customscript = dictObj["customscript"].ToString();
            var blockId = Convert.ToInt64(dictObj["blockid"].ToString());
            var walletGroupId = 0L;
            var currencyId = 0L;
            var serverId = 0L;
            var userId = 0L;
            var marketPlaceId = 0L;
            // When marketplaceid is absent, the default 0 is added to the dictionary, so the
            // background payload always carries the key.
            if (dictObj.ContainsKey("marketplaceid"))
            {
                marketPlaceId = Convert.ToInt64(dictObj["marketplaceid"].ToString());
            }
            else
            {
                dictObj.Add("marketplaceid", marketPlaceId);
            }

            var description = string.Empty;
            if (dictObj.ContainsKey("description"))
                description = dictObj["description"].ToString();
            if (dictObj.ContainsKey("serverid"))
                serverId = Convert.ToInt64(dictObj["serverid"].ToString());
            if (dictObj.ContainsKey("userid"))
                userId = Convert.ToInt64(dictObj["userid"].ToString());
            // contactid is used only when userid is missing or zero; for example, userid=0 and
            // contactid=42 give 42. The result is the contact id for all later lookups and for the
            // order's organization.
            if (userId == 0 && dictObj.ContainsKey("contactid"))
                userId = Convert.ToInt64(dictObj["contactid"].ToString());
            var contactId = userId;
            // blockid is checked before any lookup runs, so a zero value returns without touching
            // the data source.
            if (blockId == 0)
                return ActionResponse.CreateErrorResponse("404", "Blockid shouldn't be zero");
            // The address is looked up with a separate select request, and its ContactAddressId
            // becomes both the billing and the shipping address of a new order.
            var addressInfo = await GetAddressByOrgOrSpocAsync(SelectRequest.FromRequest(request), contactId);
            if (addressInfo.Result == null)
                return ActionResponse.CreateErrorResponse("404", "Address info doesn't exists");
            var lobId = await GetLobByContactAsync(sRequest, contactId);
            if (lobId == 0)
                return ActionResponse.CreateErrorResponse("404", "Please configure LOB tag");
            if (osId == 0)
                return ActionResponse.CreateErrorResponse("404", "Operating system id can not be zero");
            // The tenure type must return at least one row, because row 0's tenuretypename later
            // sets the due date.
            var tenureTypeInfo = await GetTenureTypeByIdAsync(sRequest, tenureTypeId);
            if (tenureTypeInfo.Result == null || tenureTypeInfo.Result.Rows.Count == 0)
                return ActionResponse.CreateErrorResponse("404", "Invalid Tenure Type");
            var currencyInfo = await GetCurrencyInfoAsync(sRequest, contactId);
            if (currencyInfo.Result == null || currencyInfo.Result.Rows.Count == 0)
                return ActionResponse.CreateErrorResponse("404", "Invalid currency type");
            // The currency comes from the contact's first row, and the wallet group is found by
            // that currency's name, so each currency in use needs a wallet group with a matching
            // name.
            currencyId = Convert.ToInt64(currencyInfo.Result.Rows[0]["currencyid"]);
            var walletGroup = await GetWalletGroupByNameAsync(sRequest, currencyInfo.Result.Rows[0]["currencyname"].ToString());
            if (walletGroup == null || walletGroup.Result == null || walletGroup.Result.Rows.Count == 0)
                return ActionResponse.CreateErrorResponse("404", "Please create wallet group");
            walletGroupId = Convert.ToInt64(walletGroup.Result.Rows[0]["walletgroupid"]);
            var branchInfo = await _companyManager.GetBranchAsync(sRequest, branchId);
            if (branchInfo.Result == null)
                return ActionResponse.CreateErrorResponse("404", "Branch info doesn't exists");

            // ismanual defaults to false and is written back as a real bool, replacing any string
            // value the caller sent.
            bool isManual = false;
            if (dictObj.ContainsKey("ismanual"))
                isManual = Convert.ToBoolean(dictObj["ismanual"].ToString());
            dictObj["ismanual"] = isManual;
            bool isBareMetal = false;
            if (machineType == (int)MachineType.BareMetal)
                isBareMetal = true;
            SelectResponse<Server> serverInfo = null;
            // Bare-metal and manual orders must name both the server and the item. A bare-metal
            // server qualifies only with zero allotted cores. A manual server needs at least
            // noofblocks available cores. For example, a manual order for 4 blocks on a server
            // with 3 free cores finds no server and fails at the check below.
            if (isBareMetal || isManual)
            {
                if (serverId == 0 || itemId == 0)
                    return ActionResponse.CreateErrorResponse("404", "Server id or item id can't be zero");
                if (isBareMetal)
                    sRequest.Filter(Exp.Eq(Server.Property.AllottedCores.ToString(), 0));
                else
                    sRequest.Filter(Exp.Ge(Server.Property.AvailCores.ToString(), numberOfBlocks));
                serverInfo = await GetServerByServerIdAsync(sRequest, serverId);
            }
            else
            {
                // Other orders let the server be chosen by PickBestServerAsync; isBareMetal is
                // always false on this branch.
                serverInfo = await PickBestServerAsync(sRequest, numberOfBlocks, isBareMetal, itemId, branchId, false, serverId);
            }
            if (serverInfo.Status == ResponseStatus.Failed || serverInfo.Result == null)
                return ActionResponse.CreateErrorResponse("404", "Unable to get available sever");
            // Only a bare-metal order must name the server's own item. For every other order, the
            // item id is replaced just below by the chosen server's item.
            if (isBareMetal && itemId != serverInfo.Result.ItemId)
                return ActionResponse.CreateErrorResponse("404", "Item id did not match with sever");

            itemId = serverInfo.Result.ItemId;
            var itemInfo = await _itemManager.GetItemAsync(sRequest, itemId);
            if (itemInfo.Result == null)
                return ActionResponse.CreateErrorResponse("404", "Item info doesn't exists");
            // The unit price depends on contact, item, currency, tenure type and LOB; a failed
            // lookup passes its own message back to the caller.
            var priceResp = await GetPriceByItemAndCurrencyAndTenureTypeAsync(sRequest, contactId, itemId, currencyId, tenureTypeId, lobId);
            if (priceResp.Status == ResponseStatus.Failed)
                return ActionResponse.CreateErrorResponse("404", priceResp.Message);
            var unitPrice = priceResp.Result;
            // The sales person of a new order is the manager found for the LOB and branch.
            var salesPersonInfo = await _contactManager.GetManagerAsync(sRequest, lobId, branchId);
            if (salesPersonInfo.Result == null)
                return ActionResponse.CreateErrorResponse("404", "Please assign manager to branch");
            // A bare-metal order ignores the requested block count and uses the item's PackCount.
            // For example, noofblocks=2 with PackCount=16 becomes 16, and the new value is written
            // back for the background task.
            if (isBareMetal)
            {
                numberOfBlocks = Convert.ToInt32(itemInfo.Result.PackCount);
                dictObj["noofblocks"] = numberOfBlocks;
            }
            // A fresh select request, so the core-count filter added for the server lookup does
            // not apply to the order, wallet and payment queries below.
            sRequest = SelectRequest.FromRequest(request);
            using (var reqTran = await request.BeginTransactionAsync())
            {
                //prepareing postmachine payload
                dynamic machineExpObj = new ExpandoObject();
                // This payload is serialized twice: once now without the password, as the
                // description of a new order, and once after the amount check with the final order
                // id and the password, for the payment link.
                machineExpObj.machinename = machineName;
                machineExpObj.machinetype = machineType;
                machineExpObj.noofblocks = numberOfBlocks;
                machineExpObj.branchid = branchId;
                machineExpObj.contactid = contactId;
                machineExpObj.currencyid = currencyId;
                machineExpObj.isbaremetal = isBareMetal;
                machineExpObj.itemid = itemId;
                machineExpObj.operatingsystemid = operatingSystemId;
                machineExpObj.walletgroupid = walletGroupId;
                machineExpObj.tenuretypeid = tenureTypeId;
                machineExpObj.username = username;
                machineExpObj.orderid = orderId;
                machineExpObj.sshkey = sshkey;
                machineExpObj.blockid = blockId;
                machineExpObj.description = description;
                machineExpObj.osiconpath = osiconpath;
                machineExpObj.icon = branchiconpath;
                machineExpObj.branchname = branchname;
                machineExpObj.groupname = groupname;
                machineExpObj.operatingsystemname = operatingsystemname;
                machineExpObj.tempstatus = tempstatus;
                machineExpObj.customscript = customscript;
                machineExpObj.marketplaceid = marketPlaceId;
                machineExpObj.serverid = serverId;
                if (dictObj.ContainsKey("storageid"))
                    machineExpObj.storageid = Convert.ToInt64(dictObj["storageid"].ToString());

                var machineObj = JsonConvert.SerializeObject(machineExpObj);
                var ordItems = new List<Bizgaze.Transact.Orders.Requests.OrderItem>();
                Bizgaze.Transact.Orders.Infos.Order ordInfo;
                //if there is no order id then we will create order
                if (orderId == 0)
                {
                    // A new order is created only when the caller sent orderid 0. The first
                    // installed app returned by this name supplies the installed-app id and app
                    // key that select the numbering series.
                    var sOrderAppInfo = await _appManager.GetInstalledAppsAsync(sRequest, "Bizgaze_Extension_Transact_SalesOrder_App_SalesOrder");
                    if (sOrderAppInfo.Result == null || sOrderAppInfo.Result.Count == 0)
                        return ActionResponse.CreateErrorResponse("404", sOrderAppInfo.Message);
                    var seriesInfo = await _seriesManager.GetSeriesByInstallAppIdandAppKeyidAsync(sRequest, sOrderAppInfo.Result[0].InstalledAppId, sOrderAppInfo.Result[0].AppKeyId);
                    if ((seriesInfo.Result == null))
                        return ActionResponse.CreateErrorResponse("404", "series doesnot exist");
                    // The order number is generated from that series for the orderno column of the
                    // orders table, dated at the current UTC time.
                    var generateSeriesRequest = new Unibase.Platform.Series.Requests.GenerateSeries();
                    generateSeriesRequest.SeriesId = seriesInfo.Result.SeriesId;
                    generateSeriesRequest.TransactionDate = DateTime.UtcNow;
                    generateSeriesRequest.TableName = "bizgazetransact_orders";
                    generateSeriesRequest.SeriesColumnName = "orderno";
                    // The quantity is PackCount for bare metal and the block count otherwise;
                    // after the reassignment above, both give the same value for bare metal.
                    var orderItem = new Bizgaze.Transact.Orders.Requests.OrderItem()
                    { ItemId = itemId, Quantity = isBareMetal ? itemInfo.Result.PackCount : numberOfBlocks, UnitPrice = unitPrice };
                    ordItems.Add(orderItem); //packcount for baremetal 
                    var orderRequest = new Bizgaze.Transact.Orders.Requests.Order
                    { OrganizationId = contactId, BranchId = branchId, OrderItems = ordItems, OrderType = Bizgaze.Transact.Orders.Enums.OrderType.ExistingClient };
                    orderRequest.CompanyId = branchInfo.Result.CompanyId;
                    orderRequest.LobId = lobId;
                    orderRequest.BillingAddressId = addressInfo.Result.ContactAddressId;
                    orderRequest.ShippingAddressId = addressInfo.Result.ContactAddressId;
                    orderRequest.BillFromAddressId = branchInfo.Result.BranchId;
                    orderRequest.ShipFromAddressId = branchInfo.Result.BranchId;
                    orderRequest.SalesPersonId = salesPersonInfo.Result.EmployeeId;
                    orderRequest.OrderTypeId = 1;
                    orderRequest.InstalledAppId = sOrderAppInfo.Result[0].InstalledAppId;
                    orderRequest.IsTaxInclusive = false;
                    orderRequest.SeriesId = seriesInfo.Result.SeriesId;
                    orderRequest.Description = machineObj;

                    //create Sales order for this order first time only
                    var ordResult = await _orderManager.SaveOrderAsync(request, orderRequest);
                    // A failed save rolls back the transaction when it was started here, and the
                    // save's own message is returned.
                    if (ordResult.Status == ResponseStatus.Failed)
                    {
                        if (reqTran.StartedLocal)
                            await request.RollbackTransactionAsync();
                        return ActionResponse.CreateErrorResponse("404", ordResult.Message);
                    }
                    ordInfo = ordResult.Result;
                    // The new order id replaces the 0 the caller sent and flows into the
                    // dictionary and the payment link payload below.
                    orderId = ordResult.Result.OrderId;
                }
                else
                {
                    //Get order data to get the amount
                    var existingOrder = await _orderManager.GetOrderAsync(sRequest, orderId);
                    if (existingOrder.Result == null)
                    {
                        if (reqTran.StartedLocal)
                            await request.RollbackTransactionAsync();
                        return ActionResponse.CreateErrorResponse("404", "No order found");
                    }
                    ordInfo = existingOrder.Result;
                }
                //get the wallet
                var wallet = await GetOrCreateWalletByContactIdAndGroupIdAsync(sRequest, contactId, walletGroupId);
                if (wallet.Status == ResponseStatus.Failed)
                {
                    if (reqTran.StartedLocal)
                        await request.RollbackTransactionAsync();
                    return ActionResponse.CreateErrorResponse("404", wallet.Message);
                }
                // The amount due is the order total plus tax; for example, 100 + 18 gives 118.
                var paymentAmount = ordInfo.TotalAmount + ordInfo.TaxAmount;
                var wAmount = wallet.Result.WalletValue;
                dictObj["orderid"] = orderId;
                dictObj["walletid"] = wallet.Result.WalletId;
                // The chosen server's id is written back because PickBestServerAsync may pick a
                // different server from the one the caller named.
                dictObj["serverid"] = serverInfo.Result.ServerId;//same serverid sjould be passed
                // The tenure name is compared without regard to case: Monthly sets the due date
                // one month ahead and Annually twelve months ahead, both in UTC. Any other name
                // leaves duedate as the caller sent it, or absent.
                if (tenureTypeInfo.Result.Rows[0]["tenuretypename"].ToString().ToLower() == TenureType.Monthly.ToString().ToLower())
                    dictObj["duedate"] = DateTime.UtcNow.AddMonths(1);
                else if (tenureTypeInfo.Result.Rows[0]["tenuretypename"].ToString().ToLower() == TenureType.Annually.ToString().ToLower())
                    dictObj["duedate"] = DateTime.UtcNow.AddMonths(12);
                dictObj["dueamount"] = paymentAmount;
                dictObj["paymentamount"] = paymentAmount;
                dictObj["walletgroupid"] = walletGroupId;
                dictObj["contactid"] = contactId;
                dictObj["ismanual"] = isManual;
                dictObj["isbaremetal"] = isBareMetal;
                dictObj["machinetype"] = isBareMetal ? (int)MachineType.BareMetal : (int)MachineType.Machine;

                var paymentStatus = false;
                // The order counts as already paid only when at least one payment for this contact
                // and order has status "SUCCESS" and the order's status id is 1.
                var paymentInfo = await GetPaymentsByContactIdAndOrderIdAsync(sRequest, contactId, orderId);
                var latestOrder = await _orderManager.GetOrderAsync(sRequest, orderId);
                if (paymentInfo.Result != null && paymentInfo.Result.Count > 0)
                {
                    if (latestOrder.Result != null)
                    {
                        var successCount = paymentInfo.Result.Count(w => w.OrderStatus == "SUCCESS");
                        var orderStatusId = Convert.ToInt32(latestOrder.Result.OrderStatusId);
                        if (successCount > 0 && orderStatusId == 1)
                            paymentStatus = true;
                    }
                }
                // Creation goes ahead when the wallet covers the amount due (for example, a
                // balance of 120 against 118) or the order is already paid. A locally started
                // transaction is committed before the task is queued, and the call returns at once
                // without waiting for the machine.
                if (wAmount >= paymentAmount || paymentStatus)
                {
                    if (reqTran.StartedLocal)
                        await request.CommitTransactionAsync();
                    // The background task gets the changed dictionary and the paid flag, so every
                    // key written above reaches it.
                    await DependencyConfig.Resolve<IReminderManager>().RunUnibaseTaskAsync(request, "Machine creation started", () =>
                    {
                        return CreateMachineOrderRunBackGroundAsync(request, (ExpandoObject)dictObj, paymentStatus);
                    }, false, 0, 0);
                    return ActionResponse.CreateSuccessResponse("Machine creation started");
                }

                // The shortfall is rounded to two decimals; for example, 118 minus a balance of
                // 50.456 gives 67.54.
                var amountToBePaid = Math.Round((paymentAmount - wAmount), 2);
                if (amountToBePaid < 0)
                {
                    if (reqTran.StartedLocal)
                        await request.RollbackTransactionAsync();
                    return ActionResponse.CreateErrorResponse("404", "Please check wallet configuration");
                }
                // Manual orders never get a payment link. The transaction is rolled back, which
                // also discards an order created in this call when the transaction was started
                // here.
                if (isManual)
                {
                    if (reqTran.StartedLocal)
                        await request.RollbackTransactionAsync();
                    return ActionResponse.CreateErrorResponse("404", "Amount :" + amountToBePaid.ToString() + " need to be added to wallet first");
                }

                machineExpObj.orderid = orderId;
                machineExpObj.password = password;
                machineObj = JsonConvert.SerializeObject(machineExpObj);
                // orderamount is only the shortfall still to be paid, while totalorderamount is
                // the full amount due; for example, 67.54 and 118.
                IDictionary<string, object> paymentLinkObj = new ExpandoObject();
                paymentLinkObj["orderamount"] = amountToBePaid;
                paymentLinkObj["currencytypeid"] = currencyId;
                paymentLinkObj["machineobj"] = machineObj;
                paymentLinkObj["orderid"] = orderId;
                paymentLinkObj["contactid"] = contactId;
                paymentLinkObj["walletgroupid"] = walletGroupId;
                paymentLinkObj["walletid"] = wallet.Result.WalletId;
                paymentLinkObj["iswalletcredit"] = false;
                paymentLinkObj["isbaremetal"] = isBareMetal;
                paymentLinkObj["machinetype"] = machineType;
                paymentLinkObj["totalorderamount"] = paymentAmount;

                //Get the payment link
                var paymentLinkResp = await GeneratePaymentLinkAsync(request, (ExpandoObject)paymentLinkObj);
                if (paymentLinkResp.Status == ResponseStatus.Failed)
                {
                    if (reqTran.StartedLocal)
                        await request.RollbackTransactionAsync();
                    return ActionResponse.CreateErrorResponse("404", paymentLinkResp.Message);
                }
                // The commit keeps the order even though no machine exists yet; the link result is
                // returned with the success response.
                if (reqTran.StartedLocal)
                    await request.CommitTransactionAsync();
                return ActionResponse.CreateSuccessResponse("200", paymentLinkResp.Result);
            }
        }

        #endregion
    }
}
