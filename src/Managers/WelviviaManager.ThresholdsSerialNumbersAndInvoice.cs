/*
 * Adds three machine actions. The first saves notification thresholds through a dynamic form. The
 * second creates serial-numbered stock rows for the items of a delivery record. The third creates
 * an invoice from an order and then moves it to a stage. Each action first looks up a form or
 * installed app by its unique name, and each step runs only after the one before it succeeds; the
 * first error response ends the call. Serial generation reserves one series code per stock unit
 * from the series queue before it registers that unit. Invoice creation puts machine details into
 * the system notes, duplicates the order's invoice, then changes the invoice's stage.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Bizgaze.Transact.Inventory.Infos;
using Bizgaze.Transact.Inventory.Managers;
using Bizgaze.Transact.Inventory.Requests;
using Bizgaze.Transact.Invoices.Infos;
using Bizgaze.Transact.Invoices.Managers;
using Bizgaze.Transact.Invoices.Requests;
using Welvivia.Infos;
using Welvivia.Requests;
using Microsoft.Extensions.Configuration;
using Unibase.Core;
using Unibase.Data;
using Unibase.Data.Expressions;
using Unibase.Data.Sql;
using Unibase.Helpers;
using Unibase.Helpers.EmailHelper;
using Unibase.Platform.Apps.Managers;
using Unibase.Platform.Apps.Requests;
using Unibase.Platform.Data;
using Unibase.Platform.DataSources.Attributes;
using Unibase.Platform.Forms.Managers;
using Unibase.Platform.Forms.Requests;
using Unibase.Platform.Managers;
using Unibase.Platform.Series.Infos;
using Unibase.Platform.Series.Managers;
using Unibase.Platform.Series.Requests;
using Stock = Bizgaze.Transact.Inventory.Infos.Stock;
using Invoice = Bizgaze.Transact.Invoices.Requests.Invoice;
namespace Welvivia.Managers
{
    internal partial class WelviviaManager : BaseManager, IWelviviaManager
    {
        /// <summary>
        /// Exposes the threshold save as an action under the unique name below; the form must exist
        /// before any input is read.
        /// </summary>
        [ActionMethod(ApiName = "Save notificationthresholds",
            AppName = "hireserver",
            Description = "Save notificationthresholds",
            UniqueName = "bizgaze_welvivia_servers_notificationthresholds",
            MethodName = "savenotificationthreshold",
            ModuleName = "machines",
            PackageName = "welvivia")]
        public async Task<ActionResponse> SaveNotificationThresholdAsync(ActionRequest aRequest, ExpandoObject obj)
        {
            var srequest = SelectRequest.FromRequest(aRequest);
            var SR = await _formManager.GetFormAsync(srequest, "Bizgaze_WelviVia_Servers_Machines_App_Notifications_CreateForm");
            if (SR.Result == null)
            {
                return ActionResponse.CreateErrorResponse("404", "notificationthresholds form doesn't exists");
            }
            // Round-tripping through JSON turns the expando into a dictionary whose values are
            // JsonElement instances. Any key read below that is missing from the input throws
            // KeyNotFoundException instead of returning an error response.
            var data = JsonSerializer.Deserialize(JsonSerializer.Serialize(obj), typeof(IDictionary<string, object>)) as IDictionary<string, object>;
            IDictionary<string, object> form = new ExpandoObject();
            // The raw JSON text is parsed, so a non-numeric id throws FormatException.
            form["notificationthresholdid"] = Convert.ToInt64(data["notificationthresholdid"].ToString());
            // The contact comes from the caller's identity, not from the submitted data.
            form["contactid"] = aRequest.Identity.UserId;
            form["machineid"] = data["machineid"].ToString();
            // Threshold values are passed on as JsonElement values, unconverted.
            form["cpuusage"] = data["cpuusage"];
            form["diskiorate"] = data["diskiorate"];
            form["incomingtraffic"] = data["incomingtraffic"];
            form["outboundtraffic"] = data["outboundtraffic"];
            form["transferquota"] = data["transferquota"];
            var saveResponse = await _formManager.SaveDynamicFormAsync(aRequest, SR.Result.FormId, form as ExpandoObject);
            // A save failure is reported with code "404" and the form manager's message.
            if (saveResponse.Status == ResponseStatus.Error)
            {
                return ActionResponse.CreateErrorResponse("404", saveResponse.Message);
            }
            return ActionResponse.CreateSuccessResponse("Notificationthreshold created successfully");
        }

        #region Serial Numbers
        /// <summary>
        /// Blocks on the async version; GetResult rethrows the original exception rather than an
        /// AggregateException.
        /// </summary>
        public ActionResponse<Stock> HyperfuisonGenerateSerialNos(ActionRequest request, long BranchId, long DcId)
        {
            return HyperfuisonGenerateSerialNosAsync(request, BranchId, DcId).GetAwaiter().GetResult();
        }

        public async Task<ActionResponse<Stock>> HyperfuisonGenerateSerialNosAsync(ActionRequest request, long BranchId, long DcId)
        {
            // Services are resolved on each call instead of being held in fields.
            var _appManager = Unibase.Dependency.DependencyConfig.Resolve<IAppManager>();
            var _stageManager = Unibase.Dependency.DependencyConfig.Resolve<IStageManager>();
            var _itemManager = Unibase.Dependency.DependencyConfig.Resolve<IItemManager>();
            var _seriesManager = Unibase.Dependency.DependencyConfig.Resolve<ISeriesManager>();
            var _dcManager = Unibase.Dependency.DependencyConfig.Resolve<IDcManager>();

            var srequest = new SelectRequest(request.Transaction) { Identity = request.Identity };
            var info = new ActionResponse<Stock>();
            // If the serial numbers app is not installed, stageinfo keeps an empty result and
            // every stock gets StageId 0.
            var serialNumberAppinfo = await _appManager.GetInstalledAppAsync(srequest, "Bizgaze_Extension_Transact_SerialNumbers_App_SerialNumbers");
            var stageinfo = new SelectResponse<Unibase.Platform.Apps.Infos.Stage>();
            // DC items are fetched even when DcId is 0, but they are read only inside the branch
            // below.
            var dciteminfo = await _dcManager.GetDcItembydcIdAsync(srequest, DcId);
            if (serialNumberAppinfo.Result != null)
                stageinfo = await _stageManager.GetFirstStageAsync(srequest, serialNumberAppinfo.Result.InstalledAppId, 7);

            List<Unibase.Data.Parameter> parameters = new List<Unibase.Data.Parameter>();
            // With DcId 0 nothing is generated, and the success response carries a null result.
            if (DcId != 0)
            {
                parameters.Add(new Unibase.Data.Parameter("@di.dcid", DcId));
                // Counts the stock rows already registered against each item of this DC, so a
                // repeated call only tops up what is missing.
                var sql = new Select("bizgazetransact_stocks dst")
                    .LeftOuterJoin("bizgazetransact_dcitems di", Exp.EqColumns("dst.inwarddcitemid", "di.dcitemid"))
                    .Columns("coalesce(count(dst.inwarddcitemid),0) as count,di.itemid")
                    .Where(Exp.Eq("di.dcid", DcId)).GroupBy("di.itemid");

                var dcStocks = await GetDataTableAsync(srequest, sql, parameters);
                foreach (var item in dciteminfo.Result)
                {
                    var Serialnosettinginfo = await _itemManager.GetSnoSeriesSettingAsync(srequest, item.ItemId);
                    // Only items with serial numbers enabled and series type 3 get stock rows; all
                    // other items are skipped silently.
                    if (Serialnosettinginfo.Result != null && Serialnosettinginfo.Result.EnableSerialNo == true && Serialnosettinginfo.Result.SeriesTypeId == 3)
                    {
                        // Example: 10 packs with 4 stock rows already counted for the item leaves
                        // 6 to generate. When the count is zero or negative the loop below does
                        // not run.
                        var count = item.Packs;
                        decimal inwardcount = new decimal();
                        if (dcStocks != null)
                        {
                            // DataTable.Select takes a filter expression such as "itemid = 42" and
                            // returns the matching rows.
                            var datarow = dcStocks.Select("itemid = " + item.ItemId.ToString());

                            if (datarow.Length > 0)
                                inwardcount = System.Convert.ToInt64(datarow[0]["count"]);

                            // The subtraction happens only when the count query returned a table;
                            // without one, all packs are generated.
                            count = count - inwardcount;
                        }

                        int mastercount = 0;
                        // count can be fractional. For 2.5, i takes the values 0, 1 and 2, so
                        // three units are created.
                        for (int i = 0; i < count; i++)
                        {
                            mastercount += 1;
                            int stocktype = 1;
                            int StockStatusId = 1;
                            var StageId = stageinfo.Result == null ? 0 : stageinfo.Result.StageId;
                            // A fresh request per unit gives each stock row its own code in the
                            // serialno column of the stocks table.
                            GenerateSeries seriesRequest = new GenerateSeries
                            {
                                SeriesId = Serialnosettinginfo.Result.SNoSeriesId,
                                TransactionDate = DateTime.UtcNow,
                                TableName = "bizgazetransact_stocks",
                                SeriesColumnName = "serialno"
                            };

                            // On the first failed code reservation the method returns an error;
                            // stocks registered earlier in this call have already been submitted.
                            var r = await _seriesManager.AddSeriesCodeGenerationToQueueAsync(request, seriesRequest);
                            if (r.Status == ResponseStatus.Error)
                            {
                                return ActionResponse<Stock>.CreateErrorResponse("1", r.Message);
                            }

                            var seriesCode = r.Result.SeriesCode;

                            // Each row stands for one pack. Example: 20 delivered over 10 packs
                            // gives a quantity of 2 per row. Packs of 0 never reaches this
                            // division, because the loop count is then zero or less.
                            var stock = new Bizgaze.Transact.Inventory.Requests.Stock
                            {
                                StockTypeId = stocktype,
                                PackingTypeId = 0,
                                PackageName = "",
                                Barcode = "",
                                SerialNo = seriesCode,
                                ItemId = item.ItemId,
                                InwardDCItemId = item.DcItemId,
                                StockStatusId = StockStatusId,
                                Packs = 1,
                                PurchasePrice = decimal.Zero,
                                SalesPrice = decimal.Zero,
                                Quantity = item.In_DeliveredQty / item.Packs,
                                CurrentWarehouseId = BranchId,
                                CurrentParentId = 0,
                                CurrentInchargeId = default,
                                OutwardDCItemId = default,
                                StageId = StageId,
                                ItemName = item.ItemName,
                                SKU = item.Sku
                            };
                            // Only the last registered stock is kept and returned in the success
                            // response; a failed registration returns at once, as a failed serial
                            // number does.
                            info = await _dcManager.RegisterStockAsync(request, stock);
                            if (info.Status == ResponseStatus.Error)
                            {
                                return ActionResponse<Stock>.CreateErrorResponse("1", info.Message);
                            }
                        }


                    }
                }
            }


            // Returns the last registered stock, or null when no unit was generated.
            return ActionResponse<Stock>.CreateSuccessResponse("serial numbers generated", info.Result);
        }
        #endregion

        #region Sales Invoice
        /// <summary>
        /// Exposes invoice creation as an action whose single parameter is the order id.
        /// </summary>
        [ActionMethod(ApiName = "Save SalesInvoice",
            AppName = "hireserver",
            Description = "Save Sales Invoice",
            UniqueName = "bizgaze_welvivia_servers_createinvoiceformachine",
            MethodName = "createinvoiceformachine",
            ModuleName = "machines",
            PackageName = "welvivia",
            ParamName1 = "orderid")]
        public async Task<ActionResponse<Invoice>> CreateInvoiceForMachineAsync(ActionRequest aRequest, long OrderId)
        {

            var _invoiceManager = Unibase.Dependency.DependencyConfig.Resolve<IInvoiceManager>();
            var sRequest = SelectRequest.FromRequest(aRequest);
            // The form is only checked for existence; its id is not used later.
            var getSalesInvoiceFormIdResponse = await _formManager.GetFormAsync(sRequest,
                                            "Bizgaze_Extension_Transact_SalesInvoice_App_SalesInvoice_CreateForm");
            if (getSalesInvoiceFormIdResponse.Result == null)
            {
                return ActionResponse<Invoice>.CreateErrorResponse("404",
                    "SalesInvoice form doesn't exists");
            }

            // The request carries just the order id and, when a machine is found, the system
            // notes.
            Invoice invReq = new Invoice() { OrderId = OrderId };

            //---To Insert Additional in machine Details in SystemNotes--//

            Exp expCon = Exp.Eq(Machine.Property.OrderId.ToString(), OrderId);
            // Restricts the machine lookup to machines of this order.
            sRequest.Filter(expCon);
            SelectResponse<List<Machine>> Machines = await GetMachinesAsync(sRequest);
            // Only the first machine is described, as name, a hyphen, block count, then its public
            // IP in parentheses.
            if (Machines != null && Machines.Result.Count > 0)
            {
                invReq.SystemNotes = Machines.Result[0].MachineName + "-" + Machines.Result[0].NoOfBlocks + "(" + Machines.Result[0].PublicIp + ")";
            }

            // The invoice manager builds the invoice from the order; its returned info supplies
            // the app, stage and version used below.
            ActionResponse<Bizgaze.Transact.Invoices.Infos.Invoice> invoiceResult = await _invoiceManager.CreateDuplicateInvoiceForOrderAsync(aRequest, invReq);
            if (invoiceResult.Status == ResponseStatus.Error)
            {
                return ActionResponse<Bizgaze.Transact.Invoices.Requests.Invoice>.CreateErrorResponse("404",
                    invoiceResult.Message);
            }

            IStageManager stageManager = Unibase.Dependency.DependencyConfig.Resolve<IStageManager>();
            // Looks up the first stage with the value 3 for the invoice's own installed app.
            SelectResponse<Unibase.Platform.Apps.Infos.Stage> stageResponse = await stageManager.GetFirstStageAsync(sRequest, invoiceResult.Result.InstalledAppId, 3);
            if (stageResponse.Status == ResponseStatus.Error)
            {
                return ActionResponse<Bizgaze.Transact.Invoices.Requests.Invoice>.CreateErrorResponse("404",
                    stageResponse.Message);
            }
            // The current stage and version guid come from the invoice just created, so the change
            // applies to that version.
            ChangeStage changestage = new ChangeStage()
            {
                VersionGuid = invoiceResult.Result.VersionGuid,
                InstalledAppId = invoiceResult.Result.InstalledAppId,
                OldStageId = invoiceResult.Result.StageId,
                StageId = stageResponse.Result.StageId
            };
            ActionResponse updatedInvoice = await stageManager.ChangeStageAsync(aRequest, changestage);
            // This error is returned after the invoice already exists.
            if (updatedInvoice.Status == ResponseStatus.Error)
            {
                return ActionResponse<Bizgaze.Transact.Invoices.Requests.Invoice>.CreateErrorResponse("404",
                    updatedInvoice.Message);
            }

            // Success returns only a message and no invoice object.
            return ActionResponse<Bizgaze.Transact.Invoices.Requests.Invoice>.CreateSuccessResponse("Sales Invoice  created successfully");

        }
        #endregion
    }
}
