// Stand-in for the host's ERP modules (Bizgaze.*): companies, contacts, items, taxes, price lists,
// orders, invoices, wallets. Only the members the plug-in calls; each answers from its tables in
// schema.sql.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unibase.Data;
using Unibase.Platform.Data;
using Unibase.Platform.Managers;

namespace Bizgaze.CRM.Companies.Infos
{
    public class Branch
    {
        public enum Property { BranchId, BranchName }
        public long BranchId { get; set; }
        public long CompanyId { get; set; }
        public int StatusId { get; set; }
        public string BranchName { get; set; }
    }
}

namespace Bizgaze.CRM.Companies.Managers
{
    using Bizgaze.CRM.Companies.Infos;

    public interface ICompanyManager
    {
        Task<SelectResponse<Branch>> GetBranchAsync(SelectRequest request, long branchId);
        Task<SelectResponse<List<Branch>>> GetBranchesAsync(SelectRequest request);
        Task<SelectResponse<List<Branch>>> GetUserBranchesAsync(SelectRequest request, long userId);
    }

    public class CompanyManager : BaseManager, ICompanyManager
    {
        private const string Query = "select branchid, companyid, statusid, branchname from bizgazecrm_branches";

        public async Task<SelectResponse<Branch>> GetBranchAsync(SelectRequest request, long branchId)
        {
            var b = Db.Map<Branch>(await Db.TableAsync(request.Transaction, Query + " where branchid = @b", new[] { new Parameter("b", branchId) }));
            return Db.One(b, "No branch " + branchId);
        }

        /// <summary>The branches that match the request's filter (on Branch's properties).</summary>
        public async Task<SelectResponse<List<Branch>>> GetBranchesAsync(SelectRequest request)
        {
            var b = await Db.QueryAsync<Branch>(request, Query, request.Filter(), "order by branchid");
            return SelectResponse<List<Branch>>.CreateSuccessResponse("Success", b, b.Count);
        }

        public async Task<SelectResponse<List<Branch>>> GetUserBranchesAsync(SelectRequest request, long userId)
        {
            var b = Db.Map<Branch>(await Db.TableAsync(request.Transaction,
                "select ub.branchid, b.companyid, b.statusid, b.branchname from bizgazecrm_userbranches ub left join bizgazecrm_branches b on b.branchid = ub.branchid where ub.userid = @u order by ub.branchid",
                new[] { new Parameter("u", userId) }));
            return SelectResponse<List<Branch>>.CreateSuccessResponse("Success", b, b.Count);
        }
    }
}

namespace Bizgaze.CRM.Contacts.Infos
{
    public class Address : BaseInfo
    {
        public long ContactAddressId { get; set; }
        public long ContactId { get; set; }
        public override Unibase.Data.Sql.Select GetQuery() => new Unibase.Data.Sql.Select("bizgazecrm_contactaddress").Columns("contactaddressid", "contactid");
    }
    public class Employee { public long EmployeeId { get; set; } public long ManagerId { get; set; } }
    public class Organization { public long OrganizationId { get; set; } public string OrganizationName { get; set; } }
}

namespace Bizgaze.CRM.Contacts.Managers
{
    using Bizgaze.CRM.Contacts.Infos;

    public partial interface IContactManager
    {
        Task<SelectResponse<Contact>> GetContactAsync(SelectRequest request, long contactId);
        Task<SelectResponse<Employee>> GetEmployeeByNameAsync(SelectRequest request, string name);
        Task<SelectResponse<Employee>> GetManagerAsync(SelectRequest request, long lobId, long contactAddressId);
    }

    public interface IAddressManager { Task<SelectResponse<List<Address>>> GetAddressesByContactIdAsync(SelectRequest request, long contactId); }
    public interface IOrganizationManager { Task<SelectResponse<Organization>> GetOrganizationByIdAsync(SelectRequest request, long organizationId); }

    public partial class ContactManager : BaseManager, IContactManager, IAddressManager, IOrganizationManager
    {
        private static SelectResponse<T> One<T>(List<T> rows, string what) =>
            Db.One(rows, what + " doesn't exist");

        public async Task<SelectResponse<Contact>> GetContactAsync(SelectRequest request, long contactId) =>
            One(Db.Map<Contact>(await Db.TableAsync(request.Transaction,
                "select c.*, (select emailaddress from bizgazecrm_contactemails e where e.contactid = c.contactid order by contactemailid limit 1) as emailaddress, " +
                "(select phonenumber from bizgazecrm_contactnumbers n where n.contactid = c.contactid order by contactnumberid limit 1) as phonenumber from bizgazecrm_contacts c where c.contactid = @c",
                new[] { new Parameter("c", contactId) })), "Contact " + contactId);

        public async Task<SelectResponse<Employee>> GetEmployeeByNameAsync(SelectRequest request, string name) =>
            One(Db.Map<Employee>(await Db.TableAsync(request.Transaction, "select contactid as employeeid from bizgazecrm_contacts where lower(contactname) = lower(@n) order by contactid",
                new[] { new Parameter("n", name) })), "Employee " + name);

        /// <summary>The manager of the line of business for the address (or branch).</summary>
        public async Task<SelectResponse<Employee>> GetManagerAsync(SelectRequest request, long lobId, long contactAddressId) =>
            One(Db.Map<Employee>(await Db.TableAsync(request.Transaction, "select employeeid, managerid from bizgazecrm_managers where lobid = @l and contactaddressid = @a order by managerid",
                new[] { new Parameter("l", lobId), new Parameter("a", contactAddressId) })), "Manager");

        public async Task<SelectResponse<List<Address>>> GetAddressesByContactIdAsync(SelectRequest request, long contactId)
        {
            var a = Db.Map<Address>(await Db.TableAsync(request.Transaction, "select contactaddressid, contactid from bizgazecrm_contactaddress where contactid = @c order by contactaddressid",
                new[] { new Parameter("c", contactId) }));
            return SelectResponse<List<Address>>.CreateSuccessResponse("Success", a, a.Count);
        }

        public async Task<SelectResponse<Organization>> GetOrganizationByIdAsync(SelectRequest request, long organizationId) =>
            One(Db.Map<Organization>(await Db.TableAsync(request.Transaction, "select * from bizgazecrm_organizations where organizationid = @o", new[] { new Parameter("o", organizationId) })), "Organization " + organizationId);
    }
}

namespace Bizgaze.Transact.Inventory.Infos
{
    public class Item { public long ItemId { get; set; } public string ItemName { get; set; } public long ProductId { get; set; } public decimal PackCount { get; set; } }
}

namespace Bizgaze.Transact.Inventory.Requests
{
    public class Stock
    {
        public long StockTypeId { get; set; }
        public long PackingTypeId { get; set; }
        public string PackageName { get; set; }
        public string Barcode { get; set; }
        public string SerialNo { get; set; }
        public long ItemId { get; set; }
        public long InwardDCItemId { get; set; }
        public long StockStatusId { get; set; }
        public decimal Packs { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal SalesPrice { get; set; }
        public decimal Quantity { get; set; }
        public long CurrentWarehouseId { get; set; }
        public long CurrentParentId { get; set; }
        public long CurrentInchargeId { get; set; }
        public long OutwardDCItemId { get; set; }
        public long StageId { get; set; }
        public string ItemName { get; set; }
        public string SKU { get; set; }
    }

    public class DcItem { public long DcItemId { get; set; } public long ItemId { get; set; } public decimal Packs { get; set; } public decimal In_DeliveredQty { get; set; } public string ItemName { get; set; } public string Sku { get; set; } }
    public class SnoSeriesSetting { public bool EnableSerialNo { get; set; } public int SeriesTypeId { get; set; } public long SNoSeriesId { get; set; } }
}

namespace Bizgaze.Transact.Inventory.Managers
{
    using Bizgaze.Transact.Inventory.Infos;
    using Bizgaze.Transact.Inventory.Requests;

    public interface IItemManager
    {
        Task<SelectResponse<List<Item>>> GetItemsByProductIdAsync(SelectRequest request, long productId);
        Task<SelectResponse<Item>> GetItemAsync(SelectRequest request, long itemId);
        Task<SelectResponse<SnoSeriesSetting>> GetSnoSeriesSettingAsync(SelectRequest request, long itemId);
    }

    public interface IDcManager
    {
        Task<SelectResponse<List<DcItem>>> GetDcItembydcIdAsync(SelectRequest request, long dcId);
        Task<ActionResponse<Infos.Stock>> RegisterStockAsync(ActionRequest request, Requests.Stock stock);
    }

    public class ItemManager : BaseManager, IItemManager, IDcManager
    {
        public async Task<SelectResponse<List<Item>>> GetItemsByProductIdAsync(SelectRequest request, long productId)
        {
            var items = Db.Map<Item>(await Db.TableAsync(request.Transaction, "select * from bizgazetransact_items where productid = @p order by itemid", new[] { new Parameter("p", productId) }));
            return Db.All(items, "No items of product " + productId);
        }

        public async Task<SelectResponse<Item>> GetItemAsync(SelectRequest request, long itemId)
        {
            var items = Db.Map<Item>(await Db.TableAsync(request.Transaction, "select * from bizgazetransact_items where itemid = @i", new[] { new Parameter("i", itemId) }));
            return Db.One(items, "No item " + itemId);
        }

        public async Task<SelectResponse<SnoSeriesSetting>> GetSnoSeriesSettingAsync(SelectRequest request, long itemId)
        {
            var s = Db.Map<SnoSeriesSetting>(await Db.TableAsync(request.Transaction, "select enableserialno, seriestypeid, snoseriesid from bizgazetransact_items where itemid = @i", new[] { new Parameter("i", itemId) }));
            return Db.One(s, "No item " + itemId);
        }

        public async Task<SelectResponse<List<DcItem>>> GetDcItembydcIdAsync(SelectRequest request, long dcId)
        {
            var d = Db.Map<DcItem>(await Db.TableAsync(request.Transaction,
                "select di.dcitemid, di.itemid, di.packs, di.in_deliveredqty, i.itemname, i.sku from bizgazetransact_dcitems di inner join bizgazetransact_items i on i.itemid = di.itemid where di.dcid = @d order by di.dcitemid",
                new[] { new Parameter("d", dcId) }));
            return SelectResponse<List<DcItem>>.CreateSuccessResponse("Success", d, d.Count);
        }

        public async Task<ActionResponse<Infos.Stock>> RegisterStockAsync(ActionRequest request, Requests.Stock s)
        {
            var id = await Db.ScalarAsync(request.Transaction,
                "insert into bizgazetransact_stocks (inwarddcitemid, serialno, itemid, stockstatusid, stocktypeid, quantity, stageid) values (@d, @s, @i, @st, @t, @q, @g) returning stockid",
                new[] { new Parameter("d", s.InwardDCItemId), new Parameter("s", s.SerialNo), new Parameter("i", s.ItemId), new Parameter("st", s.StockStatusId), new Parameter("t", s.StockTypeId), new Parameter("q", s.Quantity), new Parameter("g", s.StageId) });
            return ActionResponse<Infos.Stock>.CreateSuccessResponse("Success", new Infos.Stock { StockId = Convert.ToInt64(id), SerialNo = s.SerialNo });
        }
    }
}

namespace Bizgaze.Transact.Invoices.Enums
{
    public enum InvoiceApplyType { Items = 1 }
}

namespace Bizgaze.Transact.Taxes.Infos
{
    public class Tax { public long TaxId { get; set; } public string DisplayText { get; set; } public decimal Rate { get; set; } }
    public class TaxGroup { public long TaxGroupId { get; set; } public string TaxGroupName { get; set; } }
}

namespace Bizgaze.Transact.Taxes.Managers
{
    using Bizgaze.Transact.Invoices.Enums;
    using Bizgaze.Transact.Taxes.Infos;

    public interface ITaxManager
    {
        Task<SelectResponse<List<Tax>>> GetTaxesAsync(SelectRequest request, long taxGroupId);
        Task<SelectResponse<TaxGroup>> GetTaxGroupAsync(SelectRequest request, InvoiceApplyType applyType, long itemId, long branchId, long contactAddressId);
    }

    public class TaxManager : BaseManager, ITaxManager
    {
        public async Task<SelectResponse<List<Tax>>> GetTaxesAsync(SelectRequest request, long taxGroupId)
        {
            var t = Db.Map<Tax>(await Db.TableAsync(request.Transaction, "select taxid, displaytext, rate from bizgazetransact_taxes where taxgroupid = @g order by taxid", new[] { new Parameter("g", taxGroupId) }));
            return SelectResponse<List<Tax>>.CreateSuccessResponse("Success", t, t.Count);
        }

        /// <summary>The item's tax group (one per item here, whatever the branch and address).</summary>
        public async Task<SelectResponse<TaxGroup>> GetTaxGroupAsync(SelectRequest request, InvoiceApplyType applyType, long itemId, long branchId, long contactAddressId)
        {
            var g = Db.Map<TaxGroup>(await Db.TableAsync(request.Transaction,
                "select g.taxgroupid, g.taxgroupname from bizgazetransact_items i inner join bizgazetransact_taxgroups g on g.taxgroupid = i.taxgroupid where i.itemid = @i",
                new[] { new Parameter("i", itemId) }));
            return Db.One(g, "No tax group for item " + itemId);
        }
    }
}

namespace Bizgaze.Transact.PriceLists.Infos
{
    public class PriceValue { public long ItemId { get; set; } public decimal ListPrice { get; set; } public long PriceListId { get; set; } public DateTime PriceListDate { get; set; } }
    public class DefaultPrice { public long ItemId { get; set; } public decimal UnitPrice { get; set; } public long PriceListId { get; set; } }
    public class CustomPrice { public long ItemId { get; set; } public decimal PriceValue { get; set; } public long PriceListId { get; set; } }
    public class PriceCode { public long PriceCodeId { get; set; } public bool IsItemwise { get; set; } public decimal Percentage { get; set; } public decimal FixedValue { get; set; } }
}

namespace Bizgaze.Transact.PriceLists.Managers
{
    using Bizgaze.Transact.PriceLists.Infos;

    public interface IPriceListManager
    {
        Task<SelectResponse<PriceCode>> GetPriceCodeByContactAsync(SelectRequest request, long contactId, long lobId);
        Task<SelectResponse<PriceCode>> GetPriceCodeAsync(SelectRequest request, long priceCodeId);
        Task<SelectResponse<List<CustomPrice>>> GetCustomPricesAsync(SelectRequest request, string itemIds, long mrpId, long priceCodeId);
    }

    public class PriceListManager : BaseManager, IPriceListManager
    {
        private static SelectResponse<PriceCode> One(List<PriceCode> p) =>
            Db.One(p, "Price code not configured");

        public async Task<SelectResponse<PriceCode>> GetPriceCodeByContactAsync(SelectRequest request, long contactId, long lobId) =>
            One(Db.Map<PriceCode>(await Db.TableAsync(request.Transaction,
                "select p.* from bizgazetransact_contactpricecodes c inner join bizgazetransact_pricecodes p on p.pricecodeid = c.pricecodeid where c.contactid = @c and c.lobid = @l",
                new[] { new Parameter("c", contactId), new Parameter("l", lobId) })));

        public async Task<SelectResponse<PriceCode>> GetPriceCodeAsync(SelectRequest request, long priceCodeId) =>
            One(Db.Map<PriceCode>(await Db.TableAsync(request.Transaction, "select * from bizgazetransact_pricecodes where pricecodeid = @p", new[] { new Parameter("p", priceCodeId) })));

        public async Task<SelectResponse<List<CustomPrice>>> GetCustomPricesAsync(SelectRequest request, string itemIds, long mrpId, long priceCodeId)
        {
            var ids = itemIds.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToArray();
            var c = Db.Map<CustomPrice>(await Db.TableAsync(request.Transaction, "select itemid, pricevalue, pricelistid from bizgazetransact_custompricevalues where pricecodeid = @p and itemid = any(@i)",
                new[] { new Parameter("p", priceCodeId), new Parameter("i", ids) }));
            return SelectResponse<List<CustomPrice>>.CreateSuccessResponse("Success", c, c.Count);
        }
    }
}

namespace Bizgaze.Transact.Orders.Enums
{
    public enum OrderType { NewClient = 1, ExistingClient = 2 }
}

namespace Bizgaze.Transact.Orders.Infos
{
    public class Order
    {
        public long OrderId { get; set; }
        public string OrderNo { get; set; }
        public long InstalledAppId { get; set; }
        public int OrderStatusId { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal TaxAmount { get; set; }
        public long StageId { get; set; }
        public string VersionGuid { get; set; }
    }
}

namespace Bizgaze.Transact.Orders.Requests
{
    public class OrderItem { public long ItemId { get; set; } public decimal Quantity { get; set; } public decimal UnitPrice { get; set; } }

    public class Order
    {
        public long OrganizationId { get; set; }
        public long BranchId { get; set; }
        public List<OrderItem> OrderItems { get; set; }
        public Enums.OrderType OrderType { get; set; }
        public long CompanyId { get; set; }
        public long LobId { get; set; }
        public long BillingAddressId { get; set; }
        public long ShippingAddressId { get; set; }
        public long BillFromAddressId { get; set; }
        public long ShipFromAddressId { get; set; }
        public long SalesPersonId { get; set; }
        public int OrderTypeId { get; set; }
        public long InstalledAppId { get; set; }
        public bool IsTaxInclusive { get; set; }
        public long SeriesId { get; set; }
        public string Description { get; set; }
    }
}

namespace Bizgaze.Transact.Orders.Managers
{
    public interface IOrderManager
    {
        Task<ActionResponse<Infos.Order>> SaveOrderAsync(ActionRequest request, Requests.Order order);
        Task<SelectResponse<Infos.Order>> GetOrderAsync(SelectRequest request, long orderId);
    }
}

namespace Bizgaze.Transact.Invoices.Infos
{
    public class Invoice
    {
        public long InvoiceId { get; set; }
        public long OrderId { get; set; }
        public long InstalledAppId { get; set; }
        public string VersionGuid { get; set; }
        public long StageId { get; set; }
    }
}

namespace Bizgaze.Transact.Invoices.Requests
{
    public class Invoice { public long OrderId { get; set; } public string SystemNotes { get; set; } }
}

namespace Bizgaze.Transact.Invoices.Managers
{
    public interface IInvoiceManager
    {
        Task<ActionResponse<Infos.Invoice>> CreateInvoiceFromOrderAsync(ActionRequest request, Requests.Invoice invoice);
        Task<ActionResponse<Infos.Invoice>> CreateDuplicateInvoiceForOrderAsync(ActionRequest request, Requests.Invoice invoice);
        Task<SelectResponse<Infos.Invoice>> GetInvoiceAsync(SelectRequest request, long invoiceId);
    }
}

namespace Bizgaze.Transact.Payments.Enums
{
    public enum PaymentRequestType { Credit = 1, Debit = 2, Payout = 3 }
}

namespace Bizgaze.Transact.Wallets.Infos
{
    public class Wallet : BaseInfo
    {
        public enum Property { WalletId, ContactId, WalletGroupId, WalletValue, Id }
        public long WalletId { get; set; }
        public string WalletNo { get; set; }
        public long ContactId { get; set; }
        public long WalletGroupId { get; set; }
        public decimal WalletValue { get; set; }
        public override Unibase.Data.Sql.Select GetQuery() =>
            new Unibase.Data.Sql.Select("bizgazetransact_wallets").Columns("walletid", "walletid as id", "walletno", "contactid", "walletgroupid", "walletvalue", "versionguid");
    }

    public class WalletPayout : BaseInfo
    {
        public long WalletPayoutId { get; set; }
        public long WalletId { get; set; }
        public decimal PayoutValue { get; set; }
        public int RequestType { get; set; }
        public string Description { get; set; }
        public DateTime PayoutDate { get; set; }
        public override Unibase.Data.Sql.Select GetQuery() =>
            new Unibase.Data.Sql.Select("bizgazetransact_walletpayouts").Columns("walletpayoutid", "walletid", "walletpayoutid as id", "payoutvalue", "requesttype", "description", "payoutdate");
    }
}

namespace Bizgaze.Transact.Wallets.Requests
{
    using Bizgaze.Transact.Payments.Enums;

    public class Wallet { public long WalletId { get; set; } public long ContactId { get; set; } public long WalletGroupId { get; set; } public decimal WalletValue { get; set; } }
    public class WalletPayout { public long WalletId { get; set; } public decimal PayoutValue { get; set; } public int RequestType { get; set; } public string Description { get; set; } }

    public class WalletPayoutRequest
    {
        public long PayoutRequestId { get; set; }
        public long ContactId { get; set; }
        public long WalletId { get; set; }
        public decimal RedeemValue { get; set; }
        public decimal WalletValue { get; set; }
        public DateTime PayoutRequestDate { get; set; }
        public PaymentRequestType RequestType { get; set; }
        public DateTime CreditNoteDate { get; set; }
        public DateTime PaymentDate { get; set; }
        public decimal PaymentAmount { get; set; }
        public string Description { get; set; }
        public bool IsSeriesForCredit { get; set; }
    }
}

namespace Bizgaze.Transact.Wallets.Managers
{
    public interface IWalletManager
    {
        Task<ActionResponse<Infos.WalletPayout>> SaveWalletPayoutsAsync(ActionRequest request, Requests.Wallet wallet, List<Requests.WalletPayout> payouts);
        Task<ActionResponse> SaveWalletPayoutRequestAsync(ActionRequest request, Requests.WalletPayoutRequest payoutRequest);
    }
}

namespace Bizgaze.Transact.Automation.Managers
{
    public interface IRuleManager { Task<ActionResponse> RefreshPriceCodeRuleByContactAndLobAsync(ActionRequest request, long contactId); }
}

namespace Bizgaze.Support.Infos
{
    public partial class TicketGroup { public long TicketGroupId { get; set; } public long SupportSettingId { get; set; } }

    public partial class Ticket : BaseInfo
    {
        public enum Property { TICKETID, TicketNo }
        public long TicketId { get; set; }
        public string TicketNo { get; set; }
        public long ContactId { get; set; }
        public override Unibase.Data.Sql.Select GetQuery() => new Unibase.Data.Sql.Select("bizgazesupport_tickets").AllColumns();
    }
}

namespace Bizgaze.Support.Managers
{
    public partial interface ISupportManager { Task<SelectResponse<Infos.TicketGroup>> GetTicketGroupAsync(SelectRequest request, long ticketGroupId); }
}

namespace Bizgaze.Transact.Wallets.Infos
{
    /// <summary>Why a wallet's amount changes; PaymentToOrder moves an order's amount back into the wallet.</summary>
    public enum WalletDebitReasons { PaymentToOrder = 1 }
}

namespace Bizgaze.CRM.Leads.Enums
{
    public enum LeadStatus { New }
}

namespace Bizgaze.CRM.Enums
{
    public enum CrmApp { OrganizationContact = 1 }
    public enum ContactStatus { Approved = 1 }
    public enum OrganizationType { Customer = 1 }
}
