/*
 * Answers the server-hire lookups: which branch locations still have free cores, storage and IP
 * addresses, which unallotted bare-metal servers have a live price, and what a block or bare-metal
 * item costs per tenure. Each public method is exposed through a SelectMethod attribute, builds
 * its SQL with the Select and Exp builders, runs it through GetDataTableAsync and returns the
 * table as JSON. Both pricing methods follow one path: a currency read from the contact when none
 * is passed, a tax group from GetTaxGroupAsync, and that group's rates added to every row as a
 * "taxes" column.
 */
using Bizgaze.CRM.Companies.Managers;
using Bizgaze.CRM.Contacts.Managers;
using Bizgaze.Support.Managers;
using Bizgaze.Transact.Inventory.Managers;
using Bizgaze.Transact.Invoices.Managers;
using Bizgaze.Transact.Orders.Managers;
using Bizgaze.Transact.PriceLists.Managers;
using Bizgaze.Transact.Taxes.Managers;
using Bizgaze.Transact.Wallets.Managers;
using Unibase.Core.Helpers;
using Unibase.Data.Expressions;
using Unibase.Data.Sql;
using Unibase.Dependency;
using Unibase.Platform.Apps.Managers;
using Unibase.Platform.Common.Managers;
using Unibase.Platform.Data;
using Unibase.Platform.DataSources.Attributes;
using Unibase.Platform.Forms.Managers;
using Unibase.Platform.Integrations.Managers;
using Unibase.Platform.Managers;
using Unibase.Platform.Membership.Managers;
using Unibase.Platform.Reminders.Managers;
using Unibase.Platform.Series.Managers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Threading.Tasks;
using System.Text.Json;
using Welvivia.Enums;

namespace Welvivia.Managers
{
    internal partial class WelviviaManager : BaseManager, IWelviviaManager, IManager
    {
        /// <summary>
        /// Collaborating managers; being readonly, each is set once in the constructor and then
        /// only read.
        /// </summary>
        private readonly IItemManager _itemManager;
        private readonly ICompanyManager _companyManager;
        private readonly IOrderManager _orderManager;
        private readonly IOrganizationManager _organizationManager;
        private readonly IIntegratorManager _integrationManager;
        private readonly IAddressManager _addressManager;
        private readonly IAppManager _appManager;
        private readonly IFormManager _formManager;
        private readonly IWalletManager _walletManager;
        private readonly IPriceListManager _pricelistManager;
        private readonly IContactManager _contactManager;
        private readonly IInvoiceManager _invoiceManager;
        private readonly ISeriesManager _seriesManager;
        private readonly IStageManager _stageManager;
        private readonly IMembershipManager _membershipManager;
        private readonly ITagManager _tagManager;
        private readonly ISupportManager _supportManager;
        private readonly IReminderManager _remindermanager;
        private readonly ITaxManager _taxManager;
        private readonly IAuditManager _auditManager;
        private readonly ICommonManager _commonManager;
        private readonly IUserManager _userManager;
        private readonly IIdentityManager _identityManager;

        /// <summary>
        /// Pulls each collaborator from the DependencyConfig container rather than taking it as a
        /// constructor argument, so the manager is built with no parameters.
        /// </summary>
        public WelviviaManager()
        {
            _itemManager = DependencyConfig.Resolve<IItemManager>();
            _companyManager = DependencyConfig.Resolve<ICompanyManager>();
            _orderManager = DependencyConfig.Resolve<IOrderManager>();
            _organizationManager = DependencyConfig.Resolve<IOrganizationManager>();
            _integrationManager = DependencyConfig.Resolve<IIntegratorManager>();
            _addressManager = DependencyConfig.Resolve<IAddressManager>();
            _appManager = DependencyConfig.Resolve<IAppManager>();
            _formManager = DependencyConfig.Resolve<IFormManager>();
            _walletManager = DependencyConfig.Resolve<IWalletManager>();
            _pricelistManager = DependencyConfig.Resolve<IPriceListManager>();
            _contactManager = DependencyConfig.Resolve<IContactManager>();
            _invoiceManager = DependencyConfig.Resolve<IInvoiceManager>();
            _seriesManager = DependencyConfig.Resolve<ISeriesManager>();
            _stageManager = DependencyConfig.Resolve<IStageManager>();
            _membershipManager = DependencyConfig.Resolve<IMembershipManager>();
            _tagManager = DependencyConfig.Resolve<ITagManager>();
            _supportManager = DependencyConfig.Resolve<ISupportManager>();
            _remindermanager = DependencyConfig.Resolve<IReminderManager>();
            _taxManager = DependencyConfig.Resolve<ITaxManager>();
            _auditManager = DependencyConfig.Resolve<IAuditManager>();
            _commonManager = DependencyConfig.Resolve<ICommonManager>();
            _userManager = DependencyConfig.Resolve<IUserManager>();
            _identityManager = DependencyConfig.Resolve<IIdentityManager>();
        }

        /// <summary>
        /// Reports capacity per shipping branch (and per item for bare metal): summed free cores,
        /// with the branch alias as location, over servers whose branch has a free pool IP, whose
        /// country has a free public IP and whose storage covers the request.
        /// </summary>
        [SelectMethod(ApiName = "Server Availability", AppName = "hireserver", Description = "Server Availability", UniqueName = "bizgaze_welvivia_servers_serveravailability", MethodName = "getserveravailability", ModuleName = "machines", 
            PackageName = "welvivia", ParamName1 = "noofcores", ParamName2 = "isbaremetal", ParamName3 = "itemid", ParamName4="blockid", ParamName5= "storagesize")]
        public async Task<SelectResponse<string>> GetServerAvailabilityAsync(SelectRequest request, int NoOfCores, bool IsBareMetal, long ItemId, long BlockId, decimal StorageSize)
        {
            var groupByColumns = new List<string>();
            // The default filter keeps servers with at least NoOfCores free cores; the bare-metal
            // branch below replaces it.
            var where = Exp.Ge("sr.availcores", NoOfCores);

            // One string holding two columns; grouping by branch alias and branch id yields one
            // row per shipping branch location.
            groupByColumns.Add("ca.aliasname,shipbranchid");

            // For bare metal the filter is replaced, not extended: the free-core test is dropped
            // and only servers with zero allotted cores of the requested item remain, so a whole
            // machine is offered.
            if (IsBareMetal)
            {
                if (ItemId == 0)
                    return SelectResponse<string>.CreateErrorResponse("404", "Invaid itemd id");
                // Item id and name join the grouping, so bare-metal results split each branch by
                // item.
                groupByColumns.Add("dci.itemid,it.itemname");
                where = Exp.Eq("sr.allottedcores", 0) & Exp.Eq("it.itemid", ItemId);
            }

            // Filters added in every case: dc type 1 only, the dc's stage status not 1 or 5, and
            // the server's own stage status equal to 1.
            long[] DcTypeId = { 1 };
            long[] excludedStatusIds = { 1, 5 };
            where = where & Exp.In("DcTypeId", DcTypeId) & !Exp.In("ss.refstatusid", excludedStatusIds) & Exp.Eq("stagestatus.refstatusid", 1) & Exp.In("dcs.shipbranchid",new Select("bizgazewelvivia_ippool")
                .Columns("distinct branchid").Where(Exp.Eq("ipstatus", (int)IPStatus.Available))) & Exp.In("sts.countryid", new Select("bizgazewelvivia_publicips")
                .Columns("distinct countryid").Where(Exp.Eq("ipstatus", (int)IPStatus.Available)))
                 & Exp.Ge ("strg.availablestorage", Math.Round( NoOfCores * StorageSize,2));

            // availblocks sums numberofcores minus allottedcores over the grouped servers, e.g.
            // two 16-core servers with 4 and 0 allotted give 28; coalesce turns a null sum into 0.
            var select = new Select("bizgazetransact_dcitems dci")
                .InnerJoin("bizgazetransact_dcs dcs", Exp.EqColumns("dcs.dcid", "dci.dcid"))
                .InnerJoin("bizgazetransact_stocks st", Exp.EqColumns("dci.dcitemid", "st.inwarddcitemid"))
                .InnerJoin("bizgazewelvivia_servers sr", Exp.EqColumns("st.stockid", "sr.stockid"))
                .InnerJoin("unibase_stages stg", Exp.EqColumns("stg.stageid", "dcs.stageid"))
                .InnerJoin("unibase_stagestatus ss", Exp.EqColumns("ss.stagestatusid", "stg.stagestatusid"))
                .InnerJoin("bizgazecrm_contactaddress ca", Exp.EqColumns("dcs.shipbranchid", "ca.contactaddressid"))
                .LeftOuterJoin("bizgazetransact_items it", Exp.EqColumns("dci.itemid","it.itemid"))
                .LeftOuterJoin("bizgazewelvivia_storages strg",Exp.EqColumns("sr.serverid","strg.serverid"))
                .LeftOuterJoin("bizgazecrm_cities ct", Exp.EqColumns("ca.cityid", "ct.cityid"))
                .LeftOuterJoin("bizgazecrm_districts dt", Exp.EqColumns("ct.districtid", "dt.districtid"))
                .LeftOuterJoin("bizgazecrm_states sts", Exp.EqColumns("dt.stateid", "sts.stateid"))
                .InnerJoin("unibase_stages unistage", Exp.EqColumns("unistage.stageid", "sr.stageid"))
                .InnerJoin("unibase_stagestatus stagestatus", Exp.EqColumns("stagestatus.stagestatusid", "unistage.stagestatusid"))
                .Columns("dcs.shipbranchid as branchid,coalesce(sum (sr.numberofcores-sr.allottedcores), 0)  as availblocks,ca.aliasname as location")
                .Where(where)
                .GroupBy(groupByColumns.ToArray());

            // Item columns are selected only for bare metal because only then are they in the
            // group-by; a non-grouped column outside an aggregate would make the query invalid.
            if (IsBareMetal)
            {
                select = select.Columns("dci.itemid,it.itemname");
            }

            // The query's parameter values are taken from the same builder, using the default SQL
            // dialect.
            var dt = await GetDataTableAsync(request, select, select.GetParameters(SqlDialect.Default()));
            var result = Unibase.Core.Helpers.JsonHelper.ToJson(dt);

            if (dt == null || dt.Rows.Count == 0)
                return SelectResponse<string>.CreateErrorResponse("404", "Failed to get available server");

            // The ToJson result is serialized again by JsonSerializer before it goes out; the
            // count is the number of table rows.
            return SelectResponse<string>.CreateSuccessResponse("0", JsonSerializer.Serialize(result), dt.Rows.Count);
        }

        /// <summary>
        /// Prices a block: the block names a product, the product's latest prices come from
        /// GetLatestPricesByProductIdAsync in the resolved currency, and the product's first item
        /// selects the tax group whose rates are attached.
        /// </summary>
        [SelectMethod(ApiName = "Block Price", AppName = "hireserver", Description = "Get block price", UniqueName = "bizgaze_welvivia_servers_getblockprice", MethodName = "getblokprice", ModuleName = "machines",
           PackageName = "welvivia", ParamName1 = "blockid", ParamName2 = "contactid",ParamName3="currencyid")]
        public async Task<SelectResponse<string>> GetBlockPricesAsync(SelectRequest request, long BlockId,long ContactId,long CurrencyId)
        {
            var currencyTypeId = CurrencyId;
            if (BlockId == 0)
                return SelectResponse<string>.CreateErrorResponse("404", "Invalid block selection");
            var blockInfo = await GetBlockAsync(request, BlockId);
            if (blockInfo.Status == ResponseStatus.Failed)
            {
                return SelectResponse<string>.CreateErrorResponse("404", blockInfo.Message);
            }

            // Only the first row of the block lookup is read; a productid of 0 is treated as no
            // product assigned.
            long productid = Convert.ToInt64(blockInfo.Result.Rows[0]["productid"]);
            if (productid == 0)
                return SelectResponse<string>.CreateErrorResponse("404", "Invalid product selection at block");

            // An explicit currency wins; otherwise a contact is required and the currency is the
            // first row of that contact's currency info.
            if (currencyTypeId == 0)
            {
                if (ContactId == 0)
                    return SelectResponse<string>.CreateErrorResponse("404", "Invaid contact id");
                var curencyInfo = await GetCurrencyInfoAsync(request, ContactId);
                if (curencyInfo.Result == null || curencyInfo.Result.Rows.Count == 0)
                    return SelectResponse<string>.CreateErrorResponse("404", "Currency info doesn't exists");
                currencyTypeId = Convert.ToInt64(curencyInfo.Result.Rows[0]["currencyid"]);
            }

            var dt = await GetLatestPricesByProductIdAsync(request, 0, productid, currencyTypeId,ContactId);
            if (dt.Status == ResponseStatus.Failed)
            {
                return SelectResponse<string>.CreateErrorResponse("404", dt.Message);
            }
          
            // Clears the sort on the shared request before it is reused for the item lookup.
            request.SortBy(null);
            var itemResponse = await _itemManager.GetItemsByProductIdAsync(request,Convert.ToInt64(blockInfo.Result.Rows[0]["productid"]));
            if (itemResponse.Status == ResponseStatus.Failed)
            {
                return SelectResponse<string>.CreateErrorResponse("404", "Branch id not found in identity");
            }

            // Only the first item of the product decides the tax group.
            var item=itemResponse.Result[0];

            var taxGroupResponse = await this.GetTaxGroupAsync(request, item.ItemId, ContactId);
            if (taxGroupResponse.Status == ResponseStatus.Failed)
                return SelectResponse<string>.CreateErrorResponse("404", taxGroupResponse.Message);

            // An empty tax list is an error, so a successful price always carries at least one
            // tax.
            var taxResponse = await this._taxManager.GetTaxesAsync(request, taxGroupResponse.Result.TaxGroupId);
            if (taxResponse.Result.Count == 0)
            {
                return SelectResponse<string>.CreateErrorResponse("404", "Tax info doesn't exists for the tax group");
            }
            // Builds a display-text to rate map, e.g. taxes shown as "Tax A" at 9 and "Tax B" at 9
            // become {"Tax A":9,"Tax B":9}; two taxes with the same display text make Add throw,
            // since keys must be unique.
            IDictionary<string, object> expando = new ExpandoObject();
            for (int i = 0; i < taxResponse.Result.Count; i++)
            {
                expando.Add(taxResponse.Result[i].DisplayText.ToString(), taxResponse.Result[i].Rate);
            }
            // The serialized map is the column's DefaultValue, so adding the column fills every
            // existing price row with the same JSON text.
            var dcTaxes = new DataColumn("taxes", typeof(Object));
            dcTaxes.DefaultValue = JsonSerializer.Serialize(expando);
            dt.Result.Columns.Add(dcTaxes);

            var result = Unibase.Core.Helpers.JsonHelper.ToJson(dt.Result);

            if (dt.Result == null || dt.Result.Rows.Count == 0)
                return SelectResponse<string>.CreateErrorResponse("404", "Failed to get available server");

            return SelectResponse<string>.CreateSuccessResponse("0", JsonSerializer.Serialize(result), dt.Result.Rows.Count);
        }

        /// <summary>
        /// Lists bare-metal configurations with no allotted cores and a live, nonzero price in the
        /// currency; grouping by item, label, cores, RAM and storage returns identical servers or
        /// several matching price rows only once.
        /// </summary>
        [SelectMethod(ApiName = "Get BareMetals", AppName = "hireserver", Description = "Bare Metals", UniqueName = "bizgaze_welvivia_servers_getbaremetaldetails", MethodName = "getbaremetaldetails", ModuleName = "machines",
           PackageName = "welvivia", ParamName1 = "currencytypeid",ParamName2="contactid")]
        public async Task<SelectResponse<string>> GetBareMetalDetailsAsync(SelectRequest sRequest, long CurrencyTypeId,long ContactId)
        {
            // The contact's currency is looked up only when no currency is passed and a contact
            // is; with both 0 the filter asks for currency id 0.
            if (CurrencyTypeId == 0 && ContactId != 0)
            {
                var curencyInfo = await GetCurrencyInfoAsync(sRequest, ContactId);
                if (curencyInfo.Result == null || curencyInfo.Result.Rows.Count == 0)
                    return SelectResponse<string>.CreateErrorResponse("404", "Currency info doesn't exists");
                CurrencyTypeId = Convert.ToInt64(curencyInfo.Result.Rows[0]["currencyid"]);
            }
            // A price list counts only with statusid 1 and a date already reached in UTC, so lists
            // dated in the future are ignored.
            var where = Exp.Eq("sr.allottedcores", 0) & Exp.Eq("pl.statusid", 1) & Exp.Le("pl.pricelistdate", DateTime.UtcNow) & !Exp.Eq("pv.listprice", 0) & Exp.Eq("pl.currencyid", CurrencyTypeId);

            var select = new Select("bizgazewelvivia_servers sr")
                .InnerJoin("bizgazetransact_items i", Exp.EqColumns("sr.itemid", "i.itemid"))
                .InnerJoin("bizgazetransact_pricevalues pv", Exp.EqColumns("i.itemid", "pv.itemid"))
                .InnerJoin("bizgazetransact_pricelists pl", Exp.EqColumns("pv.pricelistid", "pl.pricelistid"))
                .InnerJoin("bizgazetransact_stocks st", Exp.EqColumns("st.stockid", "sr.stockid"))
                .InnerJoin("bizgazetransact_dcitems dci", Exp.EqColumns("st.inwarddcitemid", "dci.dcitemid"))
                .InnerJoin("bizgazetransact_dcs dcs", Exp.EqColumns("dcs.dcid", "dci.dcid"))

            .Columns("i.itemid,sr.labelname,sr.numberofcores,sr.ram,sr.storage")
                .GroupBy("i.itemid,sr.labelname,sr.numberofcores,sr.ram,sr.storage")
                .Where(where);
            var dt = await GetDataTableAsync(sRequest, select, select.GetParameters(SqlDialect.Default()));
            var result = Unibase.Core.Helpers.JsonHelper.ToJson(dt);
            if (dt == null || dt.Rows.Count == 0)
                return SelectResponse<string>.CreateErrorResponse("404", "No bare metals found");

            return SelectResponse<string>.CreateSuccessResponse("0", JsonSerializer.Serialize(result), dt.Rows.Count);
        }

        /// <summary>
        /// Returns one price per tenure type for a single bare-metal item, plus the tax rates that
        /// apply when it is sold to the contact.
        /// </summary>
        [SelectMethod(ApiName = "BareMetal Price", AppName = "hireserver", Description = "Get baremetal price", UniqueName = "bizgaze_welvivia_servers_getbaremetalprice", MethodName = "getbaremetalprice", ModuleName = "machines",
           PackageName = "welvivia", ParamName1 = "itemid",ParamName2="contactid", ParamName3="currencyid")]
        public async Task<SelectResponse<string>> GetBareMetalPricesAsync(SelectRequest sRequest, long ItemId,long ContactId,long CurrencyId)
        {
            var currencyTypeId = CurrencyId;
            if (ItemId == 0)
                return SelectResponse<string>.CreateErrorResponse("404", "Invalid item selection");
            // Same currency rule as block pricing: an explicit currency wins, otherwise a contact
            // is required.
            if (CurrencyId == 0)
            {
                if (ContactId == 0)
                    return SelectResponse<string>.CreateErrorResponse("404", "Invaid contact id");
                var curencyInfo = await GetCurrencyInfoAsync(sRequest, ContactId);
                if (curencyInfo.Result == null || curencyInfo.Result.Rows.Count == 0)
                    return SelectResponse<string>.CreateErrorResponse("404", "Currency info doesn't exists");
                currencyTypeId = Convert.ToInt64(curencyInfo.Result.Rows[0]["currencyid"]);
            }
            // Worked example: if the newest live list has listprice 100 and the item's packcount
            // is 12, the base is 1200; with plan volume payouts of 150 and 200 the price is 1200 −
            // 200 = 1000, and with no plan it stays 1200.
            var where = Exp.Eq("pl.statusid", 1) & Exp.Le("pl.pricelistdate", DateTime.UtcNow) & !Exp.Eq("pv.listprice", 0) & Exp.Eq("pl.currencyid", currencyTypeId)& Exp.Eq("i.itemid",ItemId);

            // Plan, offer and volume joins are left joins, so an item without a plan still prices
            // at list price × packcount. One row per tenure: the latest price list's price, less the
            // largest plan volume payout; extra joined rows repeat, and add nothing.
            var select = new Select("bizgazetransact_items i")
                .InnerJoin("bizgazetransact_pricevalues pv", Exp.EqColumns("i.itemid", "pv.itemid"))
                .InnerJoin("bizgazetransact_pricelists pl", Exp.EqColumns("pv.pricelistid", "pl.pricelistid"))
                .LeftOuterJoin("bizgazetransact_planitems pi", Exp.EqColumns("i.itemid", "pi.itemid"))
                .LeftOuterJoin("bizgazetransact_plans p", Exp.EqColumns("pi.planid", "p.planid"))
                .LeftOuterJoin("bizgazetransact_offers o", Exp.EqColumns("p.offerid", "o.offerid"))
                .LeftOuterJoin("bizgazetransact_offercontacts oc", Exp.EqColumns("o.offerid", "oc.offerid"))
                .LeftOuterJoin("bizgazetransact_planvolumes pvol", Exp.EqColumns("p.planid", "pvol.planid"))
                .InnerJoin("bizgazewelvivia_tenuretypes tt", Exp.EqColumns("pl.tenuretypeid", "tt.tenuretypeid"))
                .Columns("tt.tenuretypeid,tt.tenuretypename,coalesce((array_agg(pv.listprice*i.packcount order by pl.pricelistdate desc))[1]-coalesce(max(pvol.payoutvalue),0),0) as price")
                .GroupBy("tt.tenuretypeid,tt.tenuretypename")
                .Where(where);
            // The price rows are fetched before the tax lookup, which depends only on ItemId and
            // ContactId, not on these rows.
            var dt = await GetDataTableAsync(sRequest, select, select.GetParameters(SqlDialect.Default()));

            var taxGroupResponse = await this.GetTaxGroupAsync(sRequest, ItemId, ContactId);
            if (taxGroupResponse.Status == ResponseStatus.Failed)
                return SelectResponse<string>.CreateErrorResponse("404", taxGroupResponse.Message);

            var taxResponse = await this._taxManager.GetTaxesAsync(sRequest, taxGroupResponse.Result.TaxGroupId);
            if (taxResponse.Result.Count == 0)
            {
                return SelectResponse<string>.CreateErrorResponse("404", "Tax info doesn't exists for the tax group");
            }
            // Same tax map as block pricing: display text to rate, serialized once and copied into
            // every tenure row as the taxes column.
            IDictionary<string, object> expando = new ExpandoObject();
            for (int i = 0; i < taxResponse.Result.Count; i++)
            {
                expando.Add(taxResponse.Result[i].DisplayText.ToString(), taxResponse.Result[i].Rate);
            }
            var dcTaxes = new DataColumn("taxes", typeof(Object));
            dcTaxes.DefaultValue = JsonSerializer.Serialize(expando);
            dt.Columns.Add(dcTaxes);
            var result = Unibase.Core.Helpers.JsonHelper.ToJson(dt);
            if (dt == null || dt.Rows.Count == 0)
                return SelectResponse<string>.CreateErrorResponse("404", "Failed to get available server");

            return SelectResponse<string>.CreateSuccessResponse("0", JsonSerializer.Serialize(result), dt.Rows.Count);
        }

        /// <summary>
        /// Picks the tax group for an item sold to a contact: the contact's first address is the
        /// delivery point, the caller's branchid setting is the selling branch, and the rule is
        /// looked up for items.
        /// </summary>
        private async Task<SelectResponse<Bizgaze.Transact.Taxes.Infos.TaxGroup>> GetTaxGroupAsync(SelectRequest request, long ItemId, long ContactId)
        {
            // A failed address lookup ends the search with that lookup's message.
            var addressResponse = await _addressManager.GetAddressesByContactIdAsync(request, ContactId);
            if (addressResponse.Status == ResponseStatus.Failed)
            {
                return SelectResponse<Bizgaze.Transact.Taxes.Infos.TaxGroup>.CreateErrorResponse("404", addressResponse.Message);
            }

            // No settings on the identity gives branch 0, which is rejected, since the tax rule
            // needs a selling branch.
            var branchId = request.Identity.Settings == null ? 0 : Convert.ToInt64(request.Identity.GetSetting("branchid").SettingValue);
            if (branchId == 0)
                return SelectResponse<Bizgaze.Transact.Taxes.Infos.TaxGroup>.CreateErrorResponse("404", "Branch id not found in identity");
            // Only the first address returned for the contact is used, whatever other addresses it
            // has.
            var taxGroup = await this._taxManager.GetTaxGroupAsync(request, Bizgaze.Transact.Invoices.Enums.InvoiceApplyType.Items, ItemId, branchId, addressResponse.Result[0].ContactAddressId);
            if (taxGroup.Status == ResponseStatus.Failed)
            {
                return SelectResponse<Bizgaze.Transact.Taxes.Infos.TaxGroup>.CreateErrorResponse("404", taxGroup.Message);
            }
            // On success the tax manager's response is returned as it is, so callers read
            // TaxGroupId from its Result.
            return taxGroup;
        }

    }
}
