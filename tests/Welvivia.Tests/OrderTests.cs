/*
 * Integration tests of the order, payment, wallet, renewal and invoice actions, each run through
 * Host.Call against a database that Host.Sql reads and writes directly. Most tests call Seed
 * first. Seed clears contact 9501's payments, wallets, invoices, orders and machines and builds
 * the currency, price, tax, server and OS fixture again, so each test starts with no wallet and a
 * known price. Helpers add a wallet or an order, build the bare-metal form of the request body,
 * drive a gateway payment and read back stages. The stub_outsideservice rows hold the VM, BMC and
 * payment gateway state that the tests read and, for the gateway, set.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Unibase.Platform.Data;
using Xunit;

namespace Welvivia.Tests
{
    /// <summary>Orders, payments, wallets and invoices of contact 9501 (currency ZZC, server 9501 whose item 9501 costs 100 a block, tax 18%).</summary>
    public class OrderTests
    {
        /// <summary>
        /// Request body of a virtual machine order of four blocks for contact 9501, using the
        /// seeded branch, OS, item, tenure and block. At 100 a block and 18% tax it comes to 4 ×
        /// 100 = 400 plus 72 tax, 472 in all, the figure the order and payment tests assert. Tests
        /// derive variants with string Replace, so the fragments they replace ("machinetype":1 and
        /// "blockid":9501) must keep exactly this spelling.
        /// </summary>
        private const string Body = "{\"machinename\":\"vm9501\",\"machinetype\":1,\"noofblocks\":4,\"branchid\":9501,\"operatingsystemid\":9501,\"itemid\":9501,\"orderid\":0," +
            "\"tenuretypeid\":9501,\"username\":\"u\",\"password\":\"p\",\"sshkey\":\"\",\"osiconpath\":\"\",\"icon\":\"\",\"tempstatus\":\"\",\"branchname\":\"\",\"groupname\":\"\"," +
            "\"operatingsystemname\":\"\",\"customscript\":\"\",\"blockid\":9501,\"contactid\":9501}";

        /// <summary>
        /// Invoices are deleted before orders because their filter finds the contact's orders
        /// through bizgazetransact_orders, and deleting the orders first would leave those invoices
        /// unmatched. Reference rows use on conflict do nothing, so repeated runs keep them. The
        /// server, storage, IP pool, public IP, price value and contact price code rows are deleted
        /// and inserted again, so they hold the values written here. The server row takes its app
        /// and its 'Start' stage from unibase_apps; if no app's uniquename ends in
        /// Servers_App_Servers, the select yields no row and no server exists.
        /// </summary>
        private static void Seed() => Host.Sql(@"
delete from bizgazewelvivia_payments where contactid = 9501; delete from bizgazetransact_wallets where contactid = 9501;
delete from bizgazetransact_invoices where orderid in (select orderid from bizgazetransact_orders where organizationid = 9501); delete from bizgazetransact_orders where organizationid = 9501;
delete from bizgazewelvivia_machines where userid = 9501;
insert into unibase_currency (currencyid, currencyname) values (9501, 'ZZC') on conflict do nothing;
insert into bizgazetransact_walletgroups (walletgroupid, walletgroupname) values (9501, 'ZZC') on conflict do nothing;
insert into bizgazewelvivia_usercurrencies (usercurrencyid, userid, currencyid) values (9501, 9501, 9501) on conflict do nothing;
insert into bizgazecrm_contacts (contactid, contactname) values (9501, 'Order Tester') on conflict do nothing;
insert into bizgazecrm_contactaddress (contactaddressid, contactid) values (9501, 9501) on conflict do nothing;
insert into unibasecmn_tagitems (tagitemid, tagid, refid) values (9501, 9501, 9501) on conflict do nothing;
insert into unibasecmn_tags (tagid, taggroupid) values (9501, 9501) on conflict do nothing;
insert into bizgazecmn_lobs (lobid, taggroupid) values (9501, 9501) on conflict do nothing;
insert into bizgazewelvivia_tenuretypes (tenuretypeid, tenuretypename, noofdays) values (9501, 'Monthly', 30) on conflict do nothing;
insert into bizgazecrm_branches (branchid, branchname) values (9501, 'Branch 9501') on conflict do nothing;
insert into bizgazecrm_managers (managerid, employeeid, contactaddressid, lobid) values (9501, 9501, 9501, 9501) on conflict do nothing;
delete from bizgazewelvivia_servers where serverid = 9501; insert into bizgazewelvivia_servers (serverid, servername, hostname, clusterid, itemid, stockid, installedappid, stageid, numberofcores, availcores, ram, storage)
  select 9501, 's9501', 'pve9501', 9501, 9501, 9501, a.installedappid, s.stageid, 8, 8, 64, 500 from unibase_apps a join unibase_stages s using (installedappid) where a.uniquename like '%Servers_App_Servers' and s.stagename = 'Start';
insert into bizgazewelvivia_clusters (clusterid, clustername, branchid) values (9501, 'c9501', 9501) on conflict do nothing;
delete from bizgazewelvivia_storages where serverid = 9501; insert into bizgazewelvivia_storages (serverid, storagename, availablestorage) values (9501, 'local-9501', 400);
delete from bizgazewelvivia_ippool where branchid = 9501; insert into bizgazewelvivia_ippool (privateip, gatewayip, cidrblock, branchid) values ('10.95.1.10', '10.95.1.1', 24, 9501);
delete from bizgazewelvivia_publicips where branchid = 9501; insert into bizgazewelvivia_publicips (publicip, gatewayip, cidrblock, branchid) values ('203.95.1.10', '203.95.1.1', 24, 9501);
insert into bizgazewelvivia_operatingsystems (operatingsystemid, operatingsystemname, osfilename, imagesize) values (9501, 'os9501', 'os9501.vma', 20) on conflict do nothing;
insert into bizgazewelvivia_blocks (blockid, blockname, ram, storage) values (9501, 'blk9501', 2, 25) on conflict do nothing;
insert into bizgazetransact_stocks (stockid, inwarddcitemid) values (9501, 9501) on conflict do nothing;
insert into bizgazetransact_dcitems (dcitemid, dcid, itemid) values (9501, 9501, 9501) on conflict do nothing;
insert into bizgazetransact_dcs (dcid, dctypeid, shipbranchid, stageid) values (9501, 1, 9501, 4) on conflict do nothing;
insert into bizgazetransact_items (itemid, itemname, packcount, taxgroupid) values (9501, 'Block 9501', 1, 9501) on conflict do nothing;
insert into bizgazetransact_taxes (taxid, taxgroupid, rate) values (9501, 9501, 18) on conflict do nothing;
insert into bizgazetransact_pricelists (pricelistid, pricelistdate, currencyid, tenuretypeid, lobid) values (9501, '2020-01-01', 9501, 9501, 9501) on conflict do nothing;
delete from bizgazetransact_pricevalues where pricelistid = 9501; insert into bizgazetransact_pricevalues (pricelistid, itemid, listprice) values (9501, 9501, 100);
insert into bizgazetransact_pricecodes (pricecodeid) values (9501) on conflict do nothing;
delete from bizgazetransact_contactpricecodes where contactid = 9501; insert into bizgazetransact_contactpricecodes values (9501, 9501, 9501);");

        /// <summary>
        /// Inserts a sales order of total 100 and tax 18 for organisation 9501 with the given
        /// status id and returns its orderid. The installedappid comes from the SalesOrder app, so
        /// without that app no row is added. Tests use status 1 for an order that can be refunded
        /// or moved, and status 6 for the one the refund refuses.
        /// </summary>
        private static long Order(int status) => (long)Host.Sql("insert into bizgazetransact_orders (orderno, totalamount, taxamount, orderstatusid, organizationid, installedappid) " +
            "select 'T-9501', 100, 18, @s, 9501, installedappid from unibase_apps where uniquename = 'Bizgaze_Extension_Transact_SalesOrder_App_SalesOrder' returning orderid", ("s", status));

        /// <summary>
        /// Inserts wallet W-9501 of contact 9501 in wallet group 9501 with the given value and
        /// returns its walletid, which tests use to read the balance after an action.
        /// </summary>
        private static long Wallet(decimal value) =>
            (long)Host.Sql("insert into bizgazetransact_wallets (walletno, contactid, walletgroupid, walletvalue) values ('W-9501', 9501, 9501, @v) returning walletid", ("v", value));

        private static object Stage(string table, string key, long id) =>
            Host.Sql("select s.stagename from " + table + " t inner join unibase_stages s on s.stageid = t.stageid where t." + key + " = @i", ("i", id));

        /// <summary>A bare-metal order of server 9501 (BMC ilo9501, powered on) and its storage.</summary>
        private static string BareMetalBody()
        {
            // Gives server 9501 a BMC key and deletes any stored stub state of that BMC, so the
            // power and image that BareMetalServed reads come from this order alone.
            Host.Sql("update bizgazewelvivia_servers set ilo = 'ilo9501' where serverid = 9501; delete from stub_outsideservice where kind = 'bmc' and key = 'ilo9501'");
            // Turns the VM body into a bare-metal one: machinetype 1 becomes 2, and serverid and
            // storageid are added after it. The storageid is read from the storage row that Seed
            // recreates with a fresh id on each run, so Seed must run before this.
            return Body.Replace("\"machinetype\":1", "\"machinetype\":2,\"serverid\":9501,\"storageid\":" + Host.Sql("select storageid from bizgazewelvivia_storages where serverid = 9501"));
        }

        /// <summary>A machine order beyond the (empty) wallet: its gateway order id; the gateway marks it with the status given.</summary>
        private static async Task<string> PaymentAsync(string gatewayStatus = null, bool bareMetal = false)
        {
            // Seed deletes the contact's wallets and adds none, so the order exceeds a zero
            // balance and takes the payment-link path.
            Seed();
            var response = (ActionResponse)await Host.Call("createmachineorder", bareMetal ? BareMetalBody() : Body);
            // Result is read as a dictionary; its reforderid is the key of this order's payment
            // gateway stub row.
            var refOrderId = (string)((IDictionary<string, object>)response.Result)["reforderid"];
            // With a status given, jsonb_set writes it as payment_status into the gateway stub row
            // of this order before checkpaymentstatus reads it. With null, the row stays as
            // createmachineorder left it, which the unpaid and retry tests rely on.
            if (gatewayStatus != null)
                Host.Sql("update stub_outsideservice set state = jsonb_set(state, '{payment_status}', to_jsonb(@s::text)) where kind = 'paymentgateway' and key = @k", ("s", gatewayStatus), ("k", refOrderId));
            return refOrderId;
        }

        /// <summary>Contact 9501's machine: its stage, its VM's power state and its order's invoice stage.</summary>
        private static object Served() => Host.Sql("select concat_ws('|', s.stagename, v.state->>'status', si.stagename) from bizgazewelvivia_machines m " +
            "join unibase_stages s on s.stageid = m.stageid join stub_outsideservice v on v.kind = 'dc.vm' and v.key = m.vmid::text " +
            "join bizgazetransact_invoices i on i.orderid = m.orderid join unibase_stages si on si.stageid = i.stageid where m.userid = 9501");

        /// <summary>Contact 9501's bare-metal machine: its stage, its BMC's power and mounted image, its order's invoice stage.</summary>
        private static object BareMetalServed() => Host.Sql("select concat_ws('|', s.stagename, b.state->>'Power', b.state->>'Image', si.stagename) from bizgazewelvivia_machines m " +
            "join unibase_stages s on s.stageid = m.stageid join stub_outsideservice b on b.kind = 'bmc' and b.key = 'ilo9501' " +
            "join bizgazetransact_invoices i on i.orderid = m.orderid join unibase_stages si on si.stageid = i.stageid where m.userid = 9501 and m.machinetype = 2");

        /// <summary>
        /// Calls checkpaymentstatus with no body and passes the gateway order id, contact 9501 and
        /// isrenewal false as parameters, settling the payment of a new order rather than a
        /// renewal.
        /// </summary>
        private static async Task<ActionResponse> CheckAsync(string refOrderId) =>
            (ActionResponse)await Host.Call("checkpaymentstatus", null, ("reforderid", refOrderId), ("contactid", "9501"), ("isrenewal", "false"));

        [Fact]
        public async Task CreateMachineOrderBeyondTheWalletCreatesOrderWalletAndPaymentLink()
        {
            Seed();
            var response = (ActionResponse)await Host.Call("createmachineorder", Body);
            Assert.True(response.Status == ResponseStatus.Success, response.Message);
            Assert.StartsWith("http://localhost/pay/", (string)((IDictionary<string, object>)response.Result)["paymentlink"]);
            // Order total plus tax: 4 blocks × 100 = 400, plus 18% = 72, giving 472.
            Assert.Equal(472m, Host.Sql("select totalamount + taxamount from bizgazetransact_orders where organizationid = 9501"));
            // The order creates a wallet, since Seed deleted the old ones, and that wallet stays
            // at zero because nothing has been paid.
            Assert.Equal(0m, Host.Sql("select walletvalue from bizgazetransact_wallets where contactid = 9501"));
            // The full 472 waits as an ACTIVE payment row until the gateway reports on it.
            Assert.Equal(472m, Host.Sql("select totalamount from bizgazewelvivia_payments where contactid = 9501 and orderstatus = 'ACTIVE'"));
            // The order's description JSON holds no password value; the check also passes when the
            // key is absent.
            Assert.Equal(true, Host.Sql("select description::jsonb->>'password' is null from bizgazetransact_orders where organizationid = 9501"));
        }

        [Fact]
        public async Task CreateMachineOrderWithinTheWalletDebitsItAndStartsTheMachine()
        {
            Seed();
            // 500 covers the 472 order, so the machine is started without a payment link.
            var walletId = Wallet(500);
            var response = (ActionResponse)await Host.Call("createmachineorder", Body);
            Assert.True(response.Status == ResponseStatus.Success, response.Message);
            // 500 − 472 = 28 left in the wallet.
            Assert.Equal(28m, Host.Sql("select walletvalue from bizgazetransact_wallets where walletid = @w", ("w", walletId)));
            Assert.Equal("Start|running|Approved", Served());
        }

        [Fact]
        public async Task CreateBareMetalOrderWithinTheWalletMountsTheImageAndStartsTheServer()
        {
            Seed();
            var walletId = Wallet(500);
            var response = (ActionResponse)await Host.Call("createmachineorder", BareMetalBody());
            Assert.True(response.Status == ResponseStatus.Success, response.Message);
            // 500 − 382 = 118, one item price of 100 plus 18 tax: the bare-metal order is charged
            // as a single unit, although the body still asks for four blocks.
            Assert.Equal(382m, Host.Sql("select walletvalue from bizgazetransact_wallets where walletid = @w", ("w", walletId)));
            Assert.Equal("Start|On|os9501.vma|Approved", BareMetalServed());
        }

        [Fact]
        public async Task CreateMachineOrderRefusesBlockZero()
        {
            // Only blockid is set to zero; every other field still names seeded rows.
            var response = (ActionResponse)await Host.Call("createmachineorder", Body.Replace("\"blockid\":9501", "\"blockid\":0"));
            Assert.Equal("Blockid shouldn't be zero", response.Message);
        }

        [Fact]
        public async Task GeneratePaymentLinkForAWalletCreditMakesTheWalletAndAPaymentRow()
        {
            Seed();
            // walletid 0 with iswalletcredit true asks for a top-up link of 50 in currency 9501,
            // for which Seed provides wallet group 9501.
            var response = (ActionResponse)await Host.Call("generatepaymentlink", "{\"orderamount\":50,\"currencytypeid\":9501,\"contactid\":9501,\"walletid\":0,\"iswalletcredit\":true}");
            Assert.True(response.Status == ResponseStatus.Success, response.Message);
            Assert.StartsWith("http://localhost/pay/", (string)((IDictionary<string, object>)response.Result)["paymentlink"]);
            // The join matches only once a wallet of contact 9501 exists again and the payment row
            // of 50 points to it.
            Assert.Equal(50m, Host.Sql("select p.totalamount from bizgazewelvivia_payments p inner join bizgazetransact_wallets w on w.walletid = p.walletid where w.contactid = 9501"));
        }

        [Fact]
        public async Task GeneratePaymentLinkNeedsAWalletGroupForTheCurrency()
        {
            // Currency 9599 has no wallet group in any fixture.
            var response = (ActionResponse)await Host.Call("generatepaymentlink", "{\"orderamount\":50,\"currencytypeid\":9599,\"contactid\":9501,\"walletid\":0,\"iswalletcredit\":true}");
            Assert.Equal("No wallet group found for given currency type", response.Message);
        }

        [Fact]
        public async Task CheckPaymentStatusOfAPaidOrderCreditsTheWalletAndOrdersTheMachine()
        {
            var refOrderId = await PaymentAsync("SUCCESS");
            var response = await CheckAsync(refOrderId);
            Assert.True(response.Status == ResponseStatus.Success, response.Message);
            // The payment row of this gateway order is expected to be marked SUCCESS and flagged
            // isamtadjusted.
            Assert.Equal("SUCCESS", Host.Sql("select orderstatus from bizgazewelvivia_payments where reforderid = @r and isamtadjusted", ("r", refOrderId)));
            // The full 472 is recorded as a payout request of type 1, the type the top-up test
            // also records.
            Assert.Equal(472m, Host.Sql("select paymentamount from bizgazetransact_walletpayoutrequests where contactid = 9501 and requesttype = 1 order by payoutrequestid desc limit 1"));
            // The sales order moves to Provisioning, the stage that updatemachineorderstage also
            // gives for status 6.
            Assert.Equal("Provisioning", Host.Sql("select s.stagename from bizgazetransact_orders o inner join unibase_stages s on s.stageid = o.stageid where o.organizationid = 9501"));
            Assert.Equal("Start|running|Approved", Served());
        }

        [Fact]
        public async Task CheckPaymentStatusPutsTheOrdersOlderActivePaymentOnHold()
        {
            var refOrderId = await PaymentAsync("SUCCESS");
            // Copies the new payment's contact, order and wallet into a second ACTIVE row under
            // another gateway id, so the order has two active payments when it is checked.
            Host.Sql("insert into bizgazewelvivia_payments (contactid, orderid, walletid, reforderid, orderstatus) select contactid, orderid, walletid, 'order_older9501', 'ACTIVE' from bizgazewelvivia_payments where reforderid = @r", ("r", refOrderId));
            await CheckAsync(refOrderId);
            Assert.Equal("ONHOLD", Host.Sql("select orderstatus from bizgazewelvivia_payments where reforderid = 'order_older9501'"));
        }

        [Fact]
        public async Task CheckPaymentStatusOfAPaidBareMetalOrderMountsTheImageAndStartsTheServer()
        {
            // PaymentAsync seeds and places the bare-metal order and marks it SUCCESS before the
            // check runs.
            var response = await CheckAsync(await PaymentAsync("SUCCESS", true));
            Assert.True(response.Status == ResponseStatus.Success, response.Message);
            Assert.Equal("Start|On|os9501.vma|Approved", BareMetalServed());
        }

        [Fact]
        public async Task CheckPaymentStatusOfAnUnpaidOrderCreditsNothing()
        {
            var refOrderId = await PaymentAsync();
            var response = await CheckAsync(refOrderId);
            Assert.Equal("Payment not completed in payment gateway", response.Message);
            // Nothing is credited: the balance stays 0 and none of the contact's wallets has a
            // payout request.
            Assert.Equal(0m, Host.Sql("select walletvalue from bizgazetransact_wallets where contactid = 9501"));
            Assert.Equal(0L, Host.Sql("select count(*) from bizgazetransact_walletpayoutrequests p inner join bizgazetransact_wallets w on w.walletid = p.walletid where w.contactid = 9501"));
        }

        [Fact]
        public async Task CheckPaymentStatusOfAFailedPaymentMovesTheOrderBack()
        {
            var response = await CheckAsync(await PaymentAsync("FAILED"));
            Assert.Equal("Payment failed in payment gateway", response.Message);
            // After the failure, the order's status id is expected to be 2.
            Assert.Equal(2, Host.Sql("select orderstatusid from bizgazetransact_orders where organizationid = 9501"));
        }

        [Fact]
        public async Task RetryPaymentPutsTheOldPaymentOnHoldAndMakesANewLink()
        {
            var refOrderId = await PaymentAsync();
            // retrypaymentfororder takes the gateway order id and the contact as parameters, with
            // no body.
            var response = (ActionResponse)await Host.Call("retrypaymentfororder", null, ("reforderid", refOrderId), ("contactid", "9501"));
            Assert.True(response.Status == ResponseStatus.Success, response.Message);
            Assert.Equal("ONHOLD", Host.Sql("select orderstatus from bizgazewelvivia_payments where reforderid = @r", ("r", refOrderId)));
            // A new ACTIVE row carries the same 472 as the payment now on hold.
            Assert.Equal(472m, Host.Sql("select totalamount from bizgazewelvivia_payments where contactid = 9501 and orderstatus = 'ACTIVE'"));
        }

        [Fact]
        public async Task RetryPaymentNeedsAKnownPayment()
        {
            // No payment row has this gateway order id.
            var response = (ActionResponse)await Host.Call("retrypaymentfororder", null, ("reforderid", "order_none"), ("contactid", "9501"));
            Assert.Equal("Payment info doesn't exists", response.Message);
        }

        [Fact]
        public async Task UpdateWalletAmountCreditsTheWalletAndRecordsThePayoutRequest()
        {
            Seed();
            var walletId = Wallet(10);
            // Tops up wallet group 9501 by 40 on a wallet holding 10: 10 + 40 = 50.
            var response = (ActionResponse)await Host.Call("updatewalletamount", "{\"walletpayouttype\":1,\"walletgroupid\":9501,\"orderamount\":40,\"paymentdescription\":\"top up\",\"contactid\":9501}");
            Assert.True(response.Status == ResponseStatus.Success, response.Message);
            Assert.Equal(50m, Host.Sql("select walletvalue from bizgazetransact_wallets where walletid = @w", ("w", walletId)));
            // The type 1 payout request records the 40 added, not the new balance.
            Assert.Equal(40m, Host.Sql("select paymentamount from bizgazetransact_walletpayoutrequests where walletid = @w and requesttype = 1", ("w", walletId)));
        }

        [Fact]
        public async Task UpdateWalletAmountNeedsTheWallet()
        {
            Seed();
            // Seed deletes the contact's wallets and no Wallet call follows, so there is no wallet
            // to credit.
            var response = (ActionResponse)await Host.Call("updatewalletamount", "{\"walletpayouttype\":1,\"walletgroupid\":9501,\"orderamount\":40,\"paymentdescription\":\"top up\",\"contactid\":9501}");
            Assert.Equal("Wallet info doesn't exists", response.Message);
        }

        [Fact]
        public async Task OrderRefundAmountCreditsTheOrderAmountBack()
        {
            Seed();
            var walletId = Wallet(0);
            // Order(1) has total 100 and tax 18, so the refund puts 100 + 18 = 118 into the empty
            // wallet and the order is expected to reach Closed.
            var orderId = Order(1);
            var response = (ActionResponse)await Host.Call("orderrefundamount", null, ("orderid", orderId.ToString()), ("contactid", "9501"));
            Assert.True(response.Status == ResponseStatus.Success, response.Message);
            Assert.Equal(118m, Host.Sql("select walletvalue from bizgazetransact_wallets where walletid = @w", ("w", walletId)));
            Assert.Equal("Closed", Stage("bizgazetransact_orders", "orderid", orderId));
        }

        [Fact]
        public async Task OrderRefundAmountRefusesAServedOrder()
        {
            Seed();
            // An order of status 6, the status updatemachineorderstage maps to Provisioning, is
            // refused.
            var response = (ActionResponse)await Host.Call("orderrefundamount", null, ("orderid", Order(6).ToString()), ("contactid", "9501"));
            Assert.Equal("order not failed", response.Message);
        }

        [Fact]
        public async Task MachineRenewalDebitsTheWalletAndMovesTheDueDate()
        {
            Seed();
            var walletId = Wallet(100);
            // A bare-metal machine (type 2) of the contact, billed to the new wallet, owing 60, on
            // tenure 9501 of 30 days.
            Host.Sql("insert into bizgazewelvivia_machines (machineid, userid, walletid, dueamount, duedate, tenuretypeid, machinetype) values (9501, 9501, @w, 60, '2030-01-15', 9501, 2)", ("w", walletId));
            var response = (ActionResponse)await Host.Call("machinerenewal", null, ("machineid", "9501"));
            Assert.True(response.Status == ResponseStatus.Success, response.Message);
            // 100 − 60 = 40.
            Assert.Equal(40m, Host.Sql("select walletvalue from bizgazetransact_wallets where walletid = @w", ("w", walletId)));
            // The expected due date is the same day one calendar month later, one day beyond what
            // adding the tenure's 30 days would give.
            Assert.Equal(new System.DateTime(2030, 2, 15), Host.Sql("select duedate from bizgazewelvivia_machines where machineid = 9501"));
        }

        [Fact]
        public async Task MachineRenewalNeedsTheMachine()
        {
            // No machine 9599 is inserted anywhere.
            var response = (ActionResponse)await Host.Call("machinerenewal", null, ("machineid", "9599"));
            Assert.Equal("Machine info doesn't exists", response.Message);
        }

        [Fact]
        public async Task UpdateMachineOrderStageMovesTheOrder()
        {
            Seed();
            var orderId = Order(1);
            // orderstatus 6 both sets orderstatusid and moves the order's stage to Provisioning.
            var response = (ActionResponse)await Host.Call("updatemachineorderstage", null, ("orderid", orderId.ToString()), ("orderstatus", "6"));
            Assert.True(response.Status == ResponseStatus.Success, response.Message);
            Assert.Equal("Provisioning", Stage("bizgazetransact_orders", "orderid", orderId));
            Assert.Equal(6, Host.Sql("select orderstatusid from bizgazetransact_orders where orderid = @o", ("o", orderId)));
        }

        [Fact]
        public async Task UpdateMachineOrderStageNeedsAnOrder()
        {
            // orderid 0 is refused with the same message as a bad status.
            var response = (ActionResponse)await Host.Call("updatemachineorderstage", null, ("orderid", "0"), ("orderstatus", "6"));
            Assert.Equal("Invalid order or orderstatus", response.Message);
        }

        [Fact]
        public async Task CreateInvoiceFromOrderInvoicesAndApprovesIt()
        {
            Seed();
            var orderId = Order(1);
            var response = (ActionResponse)await Host.Call("createinvoicefromorder", null, ("orderid", orderId.ToString()));
            Assert.True(response.Status == ResponseStatus.Success, response.Message);
            Assert.Equal("Approved", Stage("bizgazetransact_invoices", "orderid", orderId));
        }

        [Fact]
        public async Task CreateInvoiceFromOrderNeedsAnOrder()
        {
            var response = (ActionResponse)await Host.Call("createinvoicefromorder", null, ("orderid", "0"));
            Assert.Equal("Invalid order id", response.Message);
        }

        [Fact]
        public async Task CreateInvoiceForMachineInvoicesTheOrderAgain()
        {
            Seed();
            var orderId = Order(1);
            // The first call makes one invoice; its result isn't checked.
            await Host.Call("createinvoiceformachine", null, ("orderid", orderId.ToString()));
            var response = (ActionResponse)await Host.Call("createinvoiceformachine", null, ("orderid", orderId.ToString()));
            Assert.True(response.Status == ResponseStatus.Success, response.Message);
            // Two Approved invoices for one order: each call invoices the order again rather than
            // reusing the first invoice.
            Assert.Equal(2L, Host.Sql("select count(*) from bizgazetransact_invoices i inner join unibase_stages s on s.stageid = i.stageid where orderid = @o and s.stagename = 'Approved'", ("o", orderId)));
        }

        [Fact]
        public async Task CreateInvoiceForMachineNeedsTheOrder()
        {
            // An orderid that no fixture uses; the message repeats it.
            var response = (ActionResponse)await Host.Call("createinvoiceformachine", null, ("orderid", "9599999"));
            Assert.Equal("No order 9599999", response.Message);
        }

        [Fact]
        public async Task SalesInvoiceTemplatePdfWritesTheInvoicePdf()
        {
            Seed();
            // An invoice of 118 for a new status-1 order; its id comes back as an object and is
            // passed on as text.
            var invoiceId = Host.Sql("insert into bizgazetransact_invoices (orderid, totalamount) values (@o, 118) returning invoiceid", ("o", Order(1)));
            var response = (ActionResponse)await Host.Call("welviviasalesinvoicetemplatepdf", null, ("invoiceid", invoiceId.ToString()), ("printprovideruniquekey", "welviviasalesinvoice"));
            Assert.True(response.Status == ResponseStatus.Success, response.Message);
            // Result is the path of the written file, which is read as text and checked for the
            // PDF header and a plain "totalamount: 118" line.
            var pdf = System.IO.File.ReadAllText((string)response.Result);
            Assert.StartsWith("%PDF", pdf);
            Assert.Contains("totalamount: 118", pdf);
        }

        [Fact]
        public async Task SalesInvoiceTemplatePdfNeedsTheInvoice()
        {
            // invoiceid 0 matches no invoice; the message repeats the id.
            var response = (ActionResponse)await Host.Call("welviviasalesinvoicetemplatepdf", null, ("invoiceid", "0"), ("printprovideruniquekey", "welviviasalesinvoice"));
            Assert.Equal("No invoice 0", response.Message);
        }
    }
}
