// Stand-in for the host's ERP modules (Bizgaze.*): orders, invoices, wallets, pricing rules and
// support settings, computed from their tables in schema.sql.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unibase.Data;
using Unibase.Platform.Data;
using Unibase.Platform.Managers;

namespace Bizgaze.Transact.Orders.Managers
{
    /// <summary>Sales orders: the items' amounts, their tax from each item's tax group, the number from the series.</summary>
    public class OrderManager : BaseManager, IOrderManager
    {
        public async Task<ActionResponse<Infos.Order>> SaveOrderAsync(ActionRequest request, Requests.Order order)
        {
            if (order.OrderItems == null || order.OrderItems.Count == 0)
                return ActionResponse<Infos.Order>.CreateErrorResponse("404", "An order needs items");
            var number = await new Unibase.Platform.Series.Managers.SeriesManager().GenerateSeriesCodeForQueueAsync(request, order.SeriesId, DateTime.UtcNow);
            var stage = await new Unibase.Platform.Apps.Managers.StageManager().GetFirstStageAsync(SelectRequest.FromRequest(request), order.InstalledAppId, 1);
            decimal total = 0, tax = 0;
            foreach (var item in order.OrderItems)
            {
                var rate = await Db.ScalarAsync(request.Transaction, "select coalesce(sum(t.rate), 0) from bizgazetransact_items i inner join bizgazetransact_taxes t on t.taxgroupid = i.taxgroupid where i.itemid = @i",
                    new[] { new Parameter("i", item.ItemId) });
                total += item.Quantity * item.UnitPrice;
                tax += Math.Round(item.Quantity * item.UnitPrice * Convert.ToDecimal(rate) / 100, 2);
            }
            var id = Convert.ToInt64(await Db.ScalarAsync(request.Transaction,
                "insert into bizgazetransact_orders (orderno, totalamount, taxamount, stageid, orderstatusid, installedappid, organizationid, branchid, lobid, description) " +
                "values (@n, @t, @x, @s, 1, @a, @o, @b, @l, @d) returning orderid",
                new[] { new Parameter("n", number.Result?.SeriesCode), new Parameter("t", total), new Parameter("x", tax), new Parameter("s", stage.Result?.StageId ?? 0), new Parameter("a", order.InstalledAppId),
                        new Parameter("o", order.OrganizationId), new Parameter("b", order.BranchId), new Parameter("l", order.LobId), new Parameter("d", order.Description) }));
            foreach (var item in order.OrderItems)
                await Db.ExecuteAsync(request.Transaction, "insert into bizgazetransact_orderitems (orderid, itemid, quantity, unitprice) values (@o, @i, @q, @u)",
                    new[] { new Parameter("o", id), new Parameter("i", item.ItemId), new Parameter("q", item.Quantity), new Parameter("u", item.UnitPrice) });
            return ActionResponse<Infos.Order>.CreateSuccessResponse("Success", (await GetOrderAsync(SelectRequest.FromRequest(request), id)).Result);
        }

        public async Task<SelectResponse<Infos.Order>> GetOrderAsync(SelectRequest request, long orderId)
        {
            var o = Db.Map<Infos.Order>(await Db.TableAsync(request.Transaction, "select * from bizgazetransact_orders where orderid = @o", new[] { new Parameter("o", orderId) }));
            return Db.One(o, "No order " + orderId);
        }
    }
}

namespace Bizgaze.Transact.Invoices.Managers
{
    /// <summary>Sales invoices of an order, in the sales invoice app at its first stage.</summary>
    public class InvoiceManager : BaseManager, IInvoiceManager
    {
        private const string App = "Bizgaze_Extension_Transact_SalesInvoice_App_SalesInvoice";

        public async Task<ActionResponse<Infos.Invoice>> CreateInvoiceFromOrderAsync(ActionRequest request, Requests.Invoice invoice)
        {
            var exists = await Db.ScalarAsync(request.Transaction, "select invoiceid from bizgazetransact_invoices where orderid = @o", new[] { new Parameter("o", invoice.OrderId) });
            if (exists != null)
                return ActionResponse<Infos.Invoice>.CreateErrorResponse("404", "The order is invoiced already");
            return await CreateDuplicateInvoiceForOrderAsync(request, invoice);
        }

        public async Task<ActionResponse<Infos.Invoice>> CreateDuplicateInvoiceForOrderAsync(ActionRequest request, Requests.Invoice invoice)
        {
            var sRequest = SelectRequest.FromRequest(request);
            var order = await new Orders.Managers.OrderManager().GetOrderAsync(sRequest, invoice.OrderId);
            if (order.Result == null)
                return ActionResponse<Infos.Invoice>.CreateErrorResponse("404", order.Message);
            var app = await new Unibase.Platform.Apps.Managers.AppManager().GetInstalledAppAsync(sRequest, App);
            if (app.Result == null)
                return ActionResponse<Infos.Invoice>.CreateErrorResponse("404", app.Message);
            var stage = await new Unibase.Platform.Apps.Managers.StageManager().GetFirstStageAsync(sRequest, app.Result.InstalledAppId, 1);
            var id = await Db.ScalarAsync(request.Transaction, "insert into bizgazetransact_invoices (orderid, installedappid, stageid, totalamount, taxamount, systemnotes) values (@o, @a, @s, @t, @x, @n) returning invoiceid",
                new[] { new Parameter("o", invoice.OrderId), new Parameter("a", app.Result.InstalledAppId), new Parameter("s", stage.Result?.StageId ?? 0),
                        new Parameter("t", order.Result.TotalAmount), new Parameter("x", order.Result.TaxAmount), new Parameter("n", invoice.SystemNotes) });
            return ActionResponse<Infos.Invoice>.CreateSuccessResponse("Success", (await GetInvoiceAsync(sRequest, Convert.ToInt64(id))).Result);
        }

        public async Task<SelectResponse<Infos.Invoice>> GetInvoiceAsync(SelectRequest request, long invoiceId)
        {
            var i = Db.Map<Infos.Invoice>(await Db.TableAsync(request.Transaction, "select * from bizgazetransact_invoices where invoiceid = @i", new[] { new Parameter("i", invoiceId) }));
            return Db.One(i, "No invoice " + invoiceId);
        }
    }
}

namespace Bizgaze.Transact.Wallets.Managers
{
    /// <summary>Wallet payouts and payout requests, as rows of their tables.</summary>
    public class WalletManager : BaseManager, IWalletManager
    {
        public async Task<ActionResponse<Infos.WalletPayout>> SaveWalletPayoutsAsync(ActionRequest request, Requests.Wallet wallet, List<Requests.WalletPayout> payouts)
        {
            object id = null;
            foreach (var p in payouts)
                id = await Db.ScalarAsync(request.Transaction, "insert into bizgazetransact_walletpayouts (walletid, payoutvalue, requesttype, description, payoutdate) values (@w, @v, @t, @d, @at) returning walletpayoutid",
                    new[] { new Parameter("w", p.WalletId == 0 ? wallet.WalletId : p.WalletId), new Parameter("v", p.PayoutValue), new Parameter("t", p.RequestType), new Parameter("d", p.Description), new Parameter("at", DateTime.UtcNow) });
            return ActionResponse<Infos.WalletPayout>.CreateSuccessResponse("Success", new Infos.WalletPayout { WalletPayoutId = Convert.ToInt64(id ?? 0), WalletId = wallet.WalletId });
        }

        public async Task<ActionResponse> SaveWalletPayoutRequestAsync(ActionRequest request, Requests.WalletPayoutRequest r)
        {
            var id = await Db.ScalarAsync(request.Transaction,
                "insert into bizgazetransact_walletpayoutrequests (contactid, walletid, redeemvalue, walletvalue, requesttype, paymentamount, description, payoutrequestdate) values (@c, @w, @r, @v, @t, @a, @d, @at) returning payoutrequestid",
                new[] { new Parameter("c", r.ContactId), new Parameter("w", r.WalletId), new Parameter("r", r.RedeemValue), new Parameter("v", r.WalletValue), new Parameter("t", (int)r.RequestType),
                        new Parameter("a", r.PaymentAmount), new Parameter("d", r.Description), new Parameter("at", r.PayoutRequestDate) });
            return ActionResponse.CreateSuccessResponse("Success", id);
        }
    }
}

namespace Bizgaze.Transact.Automation.Managers
{
    /// <summary>Gives a contact the price code that each line of business's rule names, where it has none.</summary>
    public class RuleManager : BaseManager, IRuleManager
    {
        public async Task<ActionResponse> RefreshPriceCodeRuleByContactAndLobAsync(ActionRequest request, long contactId)
        {
            var n = await Db.ExecuteAsync(request.Transaction,
                "insert into bizgazetransact_contactpricecodes (contactid, lobid, pricecodeid) select @c, r.lobid, r.pricecodeid from bizgazetransact_pricecoderules r " +
                "where not exists (select 1 from bizgazetransact_contactpricecodes c where c.contactid = @c and c.lobid = r.lobid)", new[] { new Parameter("c", contactId) });
            return ActionResponse.CreateSuccessResponse("Success", n);
        }
    }
}

namespace Bizgaze.Support.Managers
{
    public partial class SupportManager : BaseManager, ISupportManager
    {
        public async Task<SelectResponse<Infos.TicketGroup>> GetTicketGroupAsync(SelectRequest request, long ticketGroupId)
        {
            var g = Db.Map<Infos.TicketGroup>(await Db.TableAsync(request.Transaction, "select * from bizgazesupport_ticketgroups where ticketgroupid = @g", new[] { new Parameter("g", ticketGroupId) }));
            return Db.One(g, "No ticket group " + ticketGroupId);
        }
    }
}
