/*
 * Reads current list prices, turns them into selling prices, and creates payment-gateway orders
 * whose links are returned and recorded as payment rows. The price lookups build a filtered join
 * over price lists, price values, items and lobs. WelviviaGetDefaultPriceDetailsAsync starts from
 * WelviviaGetLatestPricesAsync, then either keeps list prices, applies a price code as percentage
 * plus fixed value, or replaces them with item-wise custom prices. GeneratePaymentLinkAsync
 * resolves the wallet or machine order being paid for, looks up the currency, asks the gateway for
 * an order, puts earlier active unadjusted payments for the same contact and order on hold, then
 * saves the new payment through a dynamic form. The wallet-group and currency helpers at the end
 * serve that payment flow.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

using Unibase.Platform;

using Unibase.Platform.Apps.Managers;

using Unibase.Platform.DataSources.Attributes;
using Unibase.Platform.Data;
using Unibase.Platform.Forms;
using Unibase.Platform.Forms.Managers;

using Unibase.Platform.Integrations.Managers;
using Unibase.Platform.Integrations.Requests;
using Unibase.Platform.Managers;
using Unibase.Platform.Series.Managers;
using Unibase.Platform.Series.Requests;

using Bizgaze.Transact.PriceLists.Infos;
using Bizgaze.Transact.Wallets.Infos;

using Welvivia.Enums;
using Welvivia.Infos;
using Unibase.Helpers;
using System.Net.Http;
using Unibase.Data.Sql;
using Unibase.Data.Enums;
using Unibase.Data.Expressions;
using Unibase.Data.Sorting;
using Bizgaze.Transact.PriceLists.Managers;

namespace Welvivia.Managers
{
    partial class WelviviaManager : BaseManager, IWelviviaManager
    {
        /// <summary>
        /// Returns priced rows for either an explicit item list or a whole product, limited to
        /// active price lists already in effect, non-points, non-zero list price, and the given
        /// currency and tenure type. Rows are not collapsed per item, so an item priced in several
        /// qualifying price lists appears once per list, newest list first.
        /// </summary>
        public async Task<SelectResponse<List<PriceValue>>> WelviviaGetLatestPricesAsync(SelectRequest srequest, string ItemIds, long LobId, long ProductId, long CurrencyTypeId, long TenureTypeId)
        {

            // Result starts as an empty list, so callers get an empty list rather than null when
            // no rows match.
            var PriceValuesInfo = new SelectResponse<List<PriceValue>>();
            PriceValuesInfo.Result = new List<PriceValue>();

            // Replaced by both branches below, so request filters do not reach the query.
            Exp where = srequest.Filter();

            // A ProductId of 0 means select by the comma-separated ItemIds; any non-zero ProductId
            // ignores ItemIds entirely.
            if (ProductId == 0)
            {
                // Empty entries are dropped before parsing, so "3,,7," yields [3, 7]; a
                // non-numeric entry makes long.Parse throw a FormatException.
                long[] iArray = (Array.ConvertAll(ItemIds.Split(',').Where(x => !string.IsNullOrEmpty(x)).ToArray(), long.Parse));
                where = Exp.In("pv.itemid", iArray);

            }
            else
            {
                where = Exp.Eq("i.productid", ProductId);

            }
            // LobId 0 means any lob; otherwise prices are restricted to price lists of that lob.
            if (LobId != 0)
            {
                where &= Exp.Eq("pl.lobid", LobId);
            }

            where = where & Exp.Eq("ispoints", false) & Exp.Eq("pl.statusid", 1) & Exp.Le("pl.pricelistdate", DateTime.UtcNow) & !Exp.Eq("pv.listprice", 0)
            & Exp.Eq("pl.currencyid", CurrencyTypeId) & Exp.Eq("pl.tenuretypeid", TenureTypeId);

            // Column names without aliases are what the JSON rows carry, and they are matched
            // case-insensitively onto PriceValue when deserialized.
            string[] Columns = new string[]
                                 {
                                        "pl.pricelistid",
                                        "pv.listprice",
                                        "pv.itemid",
                                        "pl.pricelistdate"
                                 };
            // Inner joins drop price values whose price list, lob or item row is missing.
            var PrSelect = new Select()
                        .From(new string[]
                        {
                        "BizgazeTransact_Pricelists pl",
                        })
                        .InnerJoin("Bizgazecmn_Lobs l", Exp.EqColumns("pl.lobid", "l.lobid"))
                        .InnerJoin("BizgazeTransact_PriceValues pv", Exp.EqColumns("pv.pricelistid", "pl.pricelistid"))
                                         .InnerJoin("BizgazeTransact_Items i", Exp.EqColumns("i.itemid", "pv.itemid"))
                                         .Columns(Columns)
                        .Where(where);
            // The SQL text and its parameters travel separately to GetJsonAsync through
            // SelectOptions.
            var _sql = PrSelect.ToString();

            // Newest price lists first, so for an item priced in several lists the most recent
            // date comes first in the result.
            srequest.SortBy(new SortList { new Sort("pricelistdate", SortOrder.Descending) });
            SelectOptions options = new SelectOptions
            {
                DefaultSort = "pricelistdate",
                Parameters = PrSelect.GetParameters(),
                Query = _sql,
                __TableName = ""
            };

            // The base query runs with the request's paging and sort, returning rows as a JSON
            // string.
            var _response = await base.GetJsonAsync(srequest, "", options);
            // An empty Data string means no rows; the empty list built at the top is returned.
            if (_response.Result.Data != "")
            {
                List<PriceValue> PriceValues =
                    JsonSerializer.Deserialize<List<PriceValue>>(_response.Result.Data,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                PriceValuesInfo.Result.AddRange(PriceValues);
                return PriceValuesInfo;
            }
            return PriceValuesInfo;
        }

        /// <summary>
        /// Lists the distinct list prices per tenure type for one product, as a DataTable, for use
        /// on a product's price display.
        /// </summary>
        public async Task<SelectResponse<DataTable>> GetLatestPricesByProductIdAsync(
                                                                  SelectRequest sRequest,
                                                                  long LobId,
                                                                  long ProductId,
                                                                  long CurrencyTypeId,
                                                                  long ContactId)
        {
            // Both product and currency are required; a zero in either returns an error response
            // before any query runs.
            if (ProductId == 0)
            {
                return SelectResponse<DataTable>.CreateErrorResponse("404", "Invalid product id");
            }
            if (CurrencyTypeId == 0)
            {
                return SelectResponse<DataTable>.CreateErrorResponse("404", "Invalid currency id");
            }
            // Same filters as WelviviaGetLatestPricesAsync except tenure type, which becomes an
            // output column here instead of a filter.
            Exp where = Exp.Eq("i.productid", ProductId) & Exp.Eq("ispoints", false) & Exp.Eq("pl.statusid", 1) & Exp.Le("pl.pricelistdate", DateTime.UtcNow) & !Exp.Eq("pv.listprice", 0)
                            & Exp.Eq("pl.currencyid", CurrencyTypeId);

            if (LobId != 0)
            {
                where &= Exp.Eq("pl.lobid", LobId);
            }
            // The tenure-type join adds the tenure name, and rows with a tenure id that has no
            // tenure row are dropped.
            Select PrSelect = new Select()
                                      .From(new string[]
                                      {
                                                "BizgazeTransact_Pricelists pl",
                                      })
                                      .InnerJoin("Bizgazecmn_Lobs l", Exp.EqColumns("pl.lobid", "l.lobid"))
                                      .InnerJoin("BizgazeTransact_PriceValues pv", Exp.EqColumns("pv.pricelistid", "pl.pricelistid"))
                                      .InnerJoin("BizgazeTransact_Items i", Exp.EqColumns("i.itemid", "pv.itemid"))
                                      .InnerJoin("bizgazewelvivia_tenuretypes tt", Exp.EqColumns("pl.tenuretypeid", "tt.tenuretypeid"))
                                      .Columns("tt.tenuretypeid,tt.tenuretypename,pv.listprice")
                                      .Where(where)
                                      .GroupBy("tt.tenuretypeid,tt.tenuretypename,pv.listprice");

            sRequest.SortBy(new SortList { new Sort("pricelistdate", SortOrder.Descending) });

            // A null table is treated as a failed lookup; an empty table is still a success with a
            // count of 0.
            var dtResult = await base.GetDataTableAsync(sRequest, PrSelect, PrSelect.GetParameters());
            if (dtResult == null)
            {
                return SelectResponse<DataTable>.CreateErrorResponse("404", "Unable to get product prices");
            }
            return SelectResponse<DataTable>.CreateSuccessResponse("0", dtResult, dtResult.Rows.Count);
        }

        /// <summary>
        /// Produces one selling price per latest-price row for the given items, or per custom price
        /// when the price code is item-wise.
        /// </summary>
        public async Task<SelectResponse<List<DefaultPrice>>> WelviviaGetDefaultPriceDetailsAsync(SelectRequest srequest, string ItemIds, long MrpId, long PriceCodeId, long CurrencyTypeId, long TenureTypeId)
        {
            //3rd paties or customer pricecode

            var valueInfo = await WelviviaGetLatestPricesAsync(srequest, ItemIds, MrpId, 0, CurrencyTypeId, TenureTypeId);
            // WelviviaGetLatestPricesAsync always sets Result to a list, so an empty price set
            // reaches the branches below with a count of 0.
            if (valueInfo.Result == null)
            {
                return new SelectResponse<List<DefaultPrice>>();
            }

            // With PriceCodeId 0 the response keeps a null Result, which selects the retail
            // branch; a lookup that returns no price code does the same.
            SelectResponse<PriceCode> priceCodeInfo = new SelectResponse<PriceCode>();
            if (PriceCodeId != 0)
            {
                priceCodeInfo = await _pricelistManager.GetPriceCodeAsync(srequest, PriceCodeId);
            }

            var SellPriceInfo = new List<DefaultPrice>();

            //retail
            if (priceCodeInfo.Result == null)
            {

                // Retail: the list price is used unchanged as the unit price.
                for (int i = 0; i < valueInfo.Result.Count; i++)
                {
                    DefaultPrice DefaultPriceInfo = new DefaultPrice
                    {
                        ItemId = valueInfo.Result[i].ItemId,
                        UnitPrice = valueInfo.Result[i].ListPrice,
                        PriceListId = valueInfo.Result[i].PriceListId
                    };
                    SellPriceInfo.Add(DefaultPriceInfo);
                }

                var result1 = new SelectResponse<List<DefaultPrice>>();
                result1.Result = SellPriceInfo;
                return result1;

            }
            else
            {
                // A non-item-wise code marks up every row the same way; an item-wise code ignores
                // the latest prices and uses per-item custom prices.
                decimal SellPrice = 0;
                // all as percentage
                if (!priceCodeInfo.Result.IsItemwise)
                {
                    for (int i = 0; i < valueInfo.Result.Count; i++)
                    {
                        // Percentage applies to the list price, then FixedValue is added: with
                        // Percentage 10, ListPrice 200 and FixedValue 5 the price is 10*200/100 +
                        // 200 + 5 = 225; Percentage -10 gives 180 + 5 = 185.
                        SellPrice = priceCodeInfo.Result.Percentage * valueInfo.Result[i].ListPrice / 100 + valueInfo.Result[i].ListPrice + priceCodeInfo.Result.FixedValue;

                        DefaultPrice DefaultPriceInfo = new DefaultPrice
                        {
                            ItemId = valueInfo.Result[i].ItemId,
                            UnitPrice = SellPrice,
                            PriceListId = valueInfo.Result[i].PriceListId
                        };
                        SellPriceInfo.Add(DefaultPriceInfo);
                    }

                    var result2 = new SelectResponse<List<DefaultPrice>>();
                    result2.Result = SellPriceInfo;
                    return result2;
                }
                else
                {
                    // Custom prices are fetched with the same item list, MrpId and price code;
                    // their rows, not the latest-price rows, become the output.
                    var customPriceInfo = await _pricelistManager.GetCustomPricesAsync(srequest, ItemIds, MrpId, PriceCodeId);

                    // A null custom-price result gives an empty response with a null Result rather
                    // than an empty list.
                    if (customPriceInfo.Result == null)
                    {
                        return new SelectResponse<List<DefaultPrice>>();
                    }

                    for (int i = 0; i < customPriceInfo.Result.Count; i++)
                    {
                        DefaultPrice DefaultPriceInfo = new DefaultPrice
                        {
                            ItemId = customPriceInfo.Result[i].ItemId,
                            UnitPrice = customPriceInfo.Result[i].PriceValue,
                            PriceListId = customPriceInfo.Result[i].PriceListId


                        };
                        SellPriceInfo.Add(DefaultPriceInfo);
                    }


                    var result3 = new SelectResponse<List<DefaultPrice>>();
                    result3.Result = SellPriceInfo;
                    return result3;
                }

            }
        }

        /// <summary>
        /// Registered as a callable action; the payload is read from an ExpandoObject whose keys
        /// must be present, as missing keys throw KeyNotFoundException.
        /// </summary>
        [ActionMethod(ApiName = "Generate Payment Link",
                    AppName = "hireserver",
                    Description = "To generate payment link",
                    UniqueName = "bizgaze_welvivia_servers_wallets_generatepaymentlink",
                    MethodName = "generatepaymentlink",
                    ModuleName = "machines",
                    PackageName = "welvivia")]
        public async Task<ActionResponse> GeneratePaymentLinkAsync(ActionRequest aRequest, ExpandoObject obj)
        {
            // orderamount, currencytypeid, contactid, walletid and iswalletcredit are read for
            // every call; values go through ToString and Convert, so a null value throws.
            SelectRequest sRequest = SelectRequest.FromRequest(aRequest);
            IDictionary<string, object> Record = obj;
            decimal OrderAmount = Convert.ToDecimal(Record["orderamount"].ToString());
            long CurrencyTypeId = Convert.ToInt64(Record["currencytypeid"].ToString());
            long OrderId = 0;
            string MachineObj = "";
            long ContactId = Convert.ToInt64(Record["contactid"].ToString());
            long WalletGroupId = 0;
            long WalletId = Convert.ToInt64(Record["walletid"].ToString());
            bool IsWalletCredit = Convert.ToBoolean(Record["iswalletcredit"].ToString());
            string paymentFor = "";

            // TotalOrderAmount is stored on the payment row, while OrderAmount is what the gateway
            // order is created for.
            decimal TotalOrderAmount;

            // Wallet top-up: OrderId stays 0 and MachineObj stays empty, so the saved payment is
            // tied only to the wallet.
            if (IsWalletCredit)
            {
                SelectResponse<Wallet> walletInfo = null;

                // With no wallet id the wallet group comes from the currency, and a wallet for
                // that contact and group is fetched or created.
                if (WalletId == 0)
                {
                    WalletGroupId = await GetWalletGroupByCurrencyTypeIdAsync(sRequest, CurrencyTypeId);
                    if (WalletGroupId == 0)
                    {
                        return ActionResponse.CreateErrorResponse("404", "No wallet group found for given currency type");
                    }

                    walletInfo = await GetOrCreateWalletByContactIdAndGroupIdAsync(sRequest, ContactId, WalletGroupId);
                    if (walletInfo.Status == ResponseStatus.Error)
                    {
                        return ActionResponse.CreateErrorResponse("404", walletInfo.Message);
                    }
                    WalletId = walletInfo.Result.WalletId;
                }
                else
                {
                    // A supplied wallet id is looked up directly; the null check below covers both
                    // paths.
                    walletInfo = await GetWalletByWalletIdAsync(sRequest, WalletId);
                }
                if (walletInfo.Result == null)
                {
                    return ActionResponse.CreateErrorResponse("404", "Wallet doesn't exists");
                }
                // The wallet's own group overrides the one resolved from currency, so both paths
                // store the group actually on the wallet.
                WalletGroupId = walletInfo.Result.WalletGroupId;

                TotalOrderAmount = OrderAmount;

                paymentFor = "wallet";
            }
            else
            {
                // Machine payment: orderid, machineobj, walletgroupid and totalorderamount are
                // required in the payload.
                bool isBaremetalMachine = false;
                OrderId = Convert.ToInt64(Record["orderid"].ToString());
                MachineObj = Record["machineobj"].ToString();
                WalletGroupId = Convert.ToInt64(Record["walletgroupid"].ToString());
                TotalOrderAmount = Convert.ToDecimal(Record["totalorderamount"].ToString());
                // machineobj is either the literal "renewal" or a JSON object with an isbaremetal
                // field; for renewals the optional machinetype key decides bare metal.
                if (MachineObj == "renewal")
                {
                    if (Record.ContainsKey("machinetype") && Convert.ToInt32(Record["machinetype"].ToString()) == (int)MachineType.BareMetal)
                    {
                        isBaremetalMachine = true;
                    }
                }
                else
                {
                    var machineObjDict = JsonSerializer.Deserialize<Dictionary<string, dynamic>>(MachineObj);
                    isBaremetalMachine = Convert.ToBoolean(machineObjDict["isbaremetal"].ToString());
                }

                if (isBaremetalMachine)
                {
                    paymentFor = "baremetal";
                }
                else
                {
                    paymentFor = "instance";
                }

                // Precedence for paymentFor: bare metal or instance by default, replaced by an
                // explicit paymentfor key, and finally forced to "renewal" when machineobj is
                // "renewal".
                if (Record.ContainsKey("paymentfor"))
                {
                    paymentFor = Record["paymentfor"].ToString();
                }

                if (MachineObj =="renewal")
                {
                    paymentFor = "renewal";
                }

            }
            // The currency row supplies the currency name sent to the gateway; a missing row stops
            // the flow before any gateway call.
            var curTypeInfo = await GetCurrencyTypeAsync(sRequest,CurrencyTypeId);

            if (curTypeInfo.Result == null || curTypeInfo.Result.Rows.Count == 0)
            {
                return ActionResponse.CreateErrorResponse("404", "Invalid currency type");
            }


            var sExecuteRequest = new ExecuteService();

            // Gateway payload; nested objects are serialized to JSON strings before being set, so
            // customer_details and order_meta go out as strings.
            dynamic OrderRequest = new ExpandoObject();
            OrderRequest.OrderAmount = OrderAmount;
            OrderRequest.OrderCurrency = curTypeInfo.Result.Rows[0]["currencyname"].ToString();

            dynamic CustomerDetailRequest = new ExpandoObject();
            CustomerDetailRequest.CustomerId = "CUSTOMER_ID";
            CustomerDetailRequest.CustomerEmail = "customer.demo@example.com";
            CustomerDetailRequest.CustomerPhone = "5550100100";

            string CustomerDetail = Newtonsoft.Json.JsonConvert.SerializeObject(CustomerDetailRequest);

            OrderRequest.customer_details = CustomerDetail;
            // The order expires one day after creation, formatted as a UTC ISO-8601 timestamp.
            OrderRequest.OrderExpiryTime = DateTime.UtcNow.AddDays(1).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

            // The gateway order carries the payment purpose resolved above.
            OrderRequest.from = paymentFor;

            dynamic OrderMeta = new ExpandoObject();

            string OrderMetaJson = Newtonsoft.Json.JsonConvert.SerializeObject(OrderMeta);

            OrderRequest.order_meta = OrderMetaJson;
            sExecuteRequest.PayLoad = OrderRequest as ExpandoObject;

            // The named integration service performs the gateway call; its Result is expected to
            // be JSON carrying payment_link, order_id, order_status, order_currency and
            // order_amount.
            var pResult = await _integrationManager.ExecuteRequestByServiceCodeAsync(aRequest, "welviviapaymentgateway_createorder", sExecuteRequest);

            if (pResult.Status == ResponseStatus.Error)
            {

                return ActionResponse.CreateErrorResponse("404", pResult.Message + " - in paymentgateway_createorder");

            }

            // Earlier payments are looked up by contact and order; for wallet top-ups OrderId is
            // 0, so this matches that contact's payments with order id 0.
            var welviviaPaymentInfo = await GetPaymentsByContactIdAndOrderIdAsync(sRequest, ContactId, OrderId);

            // Only ACTIVE payments not yet adjusted are put on hold, so at most the new payment
            // remains active for the same contact and order.
            var previousPaymentIds = welviviaPaymentInfo.Result.Where(w => w.OrderStatus == "ACTIVE" && w.IsAmtAdjusted == false).Select(s => s.PaymentId).ToList();
            if (previousPaymentIds.Count > 0)
            {
                Dictionary<string, dynamic> pObject1 = new Dictionary<string, dynamic>();
                pObject1.Add("orderstatus", "ONHOLD");
                pObject1.Add("isamtadjusted", false);

                // One update statement moves all matching rows to ONHOLD, keeping isamtadjusted
                // false.
                Update paymentStatusUpdSql = new Update("bizgazewelvivia_payments")
                          .Values(pObject1)
                          .Where(Exp.In(nameof(WelviviaPayment.Property.PaymentId), previousPaymentIds));
                var Rstatus = await _repository.ExecuteAsync(aRequest, paymentStatusUpdSql);

                if (Rstatus.Status == ResponseStatus.Error)
                {
                    return ActionResponse.CreateErrorResponse("404", "Failed to update previous payment status");
                }
            }



            // The gateway response is parsed here; a missing key gives a null token and ToString
            // throws.
            var responseJson = JObject.Parse(pResult.Result.ToString());
            var paymentLink = responseJson["payment_link"].ToString();
            var refOrderId = responseJson["order_id"].ToString();

            // The payment row is saved through this form, so form rules and series numbering of
            // the payments app apply.
            var formInfo = await _formManager.GetFormAsync(sRequest, "Bizgaze_WelviVia_Servers_WelviviaPayments_App_WelviviaPayments_CreateForm");

            if (formInfo.Status == ResponseStatus.Error)
            {
                return ActionResponse.CreateErrorResponse("404", formInfo.Message);
            }
            var AppInfo = await _appManager.GetInstalledAppsAsync(sRequest, "Bizgaze_WelviVia_Servers_WelviviaPayments_App_WelviviaPayments");
            if (AppInfo.Result == null || AppInfo.Result.Count == 0)
            {
                return ActionResponse.CreateErrorResponse("404", "App Doesnot Exist" + AppInfo.Message);
            }
            // The series is taken from the first installed instance of the payments app.
            var SeriesInfo = await _seriesManager.GetSeriesByInstallAppIdandAppKeyidAsync(sRequest, AppInfo.Result[0].InstalledAppId, AppInfo.Result[0].AppKeyId);
            if (SeriesInfo.Result == null)
            {
                return ActionResponse.CreateErrorResponse("404", "series Doesnot exist");
            }

            GenerateSeries generateSeries = new GenerateSeries();
            generateSeries.SeriesId = SeriesInfo.Result.SeriesId;
            generateSeries.TransactionDate = DateTime.Now;
            generateSeries.TableName = "bizgazewelvivia_payments";
            generateSeries.SeriesColumnName = "paymentno";
            // Column values for the new payment row; totalamount is the amount the gateway echoed
            // back, while totalorderamount comes from the payload.
            IDictionary<string, dynamic> pObject = new ExpandoObject();
            pObject.Add("reforderid", refOrderId);
            pObject.Add("orderstatus", responseJson["order_status"].ToString());
            pObject.Add("currencytype", responseJson["order_currency"].ToString());
            pObject.Add("totalamount", Convert.ToDecimal(responseJson["order_amount"].ToString()));
            pObject.Add("orderid", OrderId);
            pObject.Add("contactid", ContactId);
            pObject.Add("walletgroupid", WalletGroupId);
            pObject.Add("machineobject", MachineObj);
            pObject.Add("paymentid", 0);
            pObject.Add("walletid", WalletId);
            pObject.Add("totalorderamount", TotalOrderAmount);
            pObject.Add("seriesid", SeriesInfo.Result.SeriesId);


            // Saves the payment row through the dynamic form; a failure returns an error even
            // though the gateway order already exists.
            var result = await _formManager.SaveDynamicFormAsync(aRequest, formInfo.Result.FormId, pObject as ExpandoObject, null, 0, true);

            if (result.Status == ResponseStatus.Error)
            {
                return ActionResponse.CreateErrorResponse("404", result.Message);
            }
            // The link is added after saving, so it is returned to the caller but not passed to
            // the form.
            pObject.Add("paymentlink", paymentLink);


            return ActionResponse.CreateSuccessResponse("Payment link generated", pObject);

        }

        /// <summary>
        /// Finds the wallet group whose name equals the currency's name, via a subquery on the
        /// currency table; the caller treats 0 as no group found.
        /// </summary>
        public async Task<long> GetWalletGroupByCurrencyTypeIdAsync(SelectRequest sRequest, long CurrencyTypeId)
        {

            var sql = new Select("bizgazetransact_walletgroups")
                      .Columns("walletgroupid")
                      .Where(Exp.InQuery("walletgroupname", new Select("unibase_currency").Columns("currencyname").Where(Exp.Eq("currencyid", CurrencyTypeId))));


            var result = await _dbContext.ExecuteScalarAsync<long>(GetConnection(sRequest), sql.ToString(),
                      InstructionType.Text, sql.GetParameters());
            return result;

        }
        /// <summary>
        /// Returns the currency row with its country name; the left join keeps currencies with no
        /// country, giving a null country name.
        /// </summary>
        public async Task<SelectResponse<DataTable>> GetCurrencyTypeAsync(SelectRequest sRequest, long CurrencyTypeId)
        {
            string[] Columns = new string[] { "c.currencyid,c.currencyname,c.currencysymbol,c.countryid,con.countryname" };
            var sql = new Select("unibase_currency c")
                      .LeftOuterJoin("bizgazecrm_countries con", Exp.EqColumns("con.countryid", "c.countryid"))
                      .Columns(Columns).Where(Exp.Eq("c.currencyid", CurrencyTypeId));
            var result = await GetDataTableAsync(sRequest, sql, sql.GetParameters());
            // The response is a success with a count of 1 whatever the table holds, so callers
            // check the rows themselves, as GeneratePaymentLinkAsync does.
            return SelectResponse<DataTable>.CreateSuccessResponse("Success", result, 1);
        }


    }
}
