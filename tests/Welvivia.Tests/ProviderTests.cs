using System;
using System.Dynamic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Unibase.Dependency;
using Unibase.Platform.Data;
using Unibase.Platform.Forms.Managers;
using Unibase.Platform.Forms.Providers;
using Unibase.Platform.Host;
using Unibase.Platform.Managers;
using Xunit;

namespace Welvivia.Tests
{
    /// <summary>The form action providers, run by the host's form engine around a form save.</summary>
    public class ProviderTests
    {
        /// <summary>
        /// Unique names of the forms the host's form engine saves, which runs the action providers
        /// around each save.
        /// </summary>
        private const string IPPoolForm = "Bizgaze_WelviVia_Servers_IPPool_App_IPPool_CreateForm";
        private const string CustomerForm = "Bizgaze_Platform_Crm_Customers_App_Customers_CreateForm";
        private const string DcForm = "Bizgaze_Extension_Transact_InwardDc_App_InwardDc_CreateForm";

        /// <summary>
        /// Starts the host before every form call, so each test can run alone, then saves the form
        /// from the body serialised to JSON.
        /// </summary>
        private static Task<ActionResponse> Form(string form, object body)
        {
            Host.Start();
            return PluginHost.FormAsync(form, JsonConvert.SerializeObject(body));
        }

        [Fact]
        public async Task IPPoolFormSavesANewPrivateIP()
        {
            // Clears the branch's pool first so a rerun doesn't hit the duplicate refusal.
            Host.Sql("delete from bizgazewelvivia_ippool where branchid = 8801");
            var saved = await Form(IPPoolForm, new { ippoolid = 0, privateip = "10.88.0.1", branchid = 8801, ipstatus = 5 });
            Assert.Equal(ResponseStatus.Success, saved.Status);
            Assert.Equal("10.88.0.1", Host.Sql("select privateip from bizgazewelvivia_ippool where ippoolid = @i", ("i", saved.Result)));
        }

        [Fact]
        public async Task IPPoolFormRefusesAPrivateIPThePoolHolds()
        {
            Host.Sql("delete from bizgazewelvivia_ippool where branchid = 8802");
            // The pool already holds this IP. The save must fail and leave the single row.
            Host.Sql("insert into bizgazewelvivia_ippool (privateip, branchid) values ('10.88.0.2', 8802)");
            var saved = await Form(IPPoolForm, new { ippoolid = 0, privateip = "10.88.0.2", branchid = 8802 });
            Assert.Equal(ResponseStatus.Error, saved.Status);
            Assert.Contains("already exists", saved.Message);
            Assert.Equal(1L, Host.Sql("select count(*) from bizgazewelvivia_ippool where branchid = 8802"));
        }

        [Fact]
        public async Task MarketPlaceFormStoresTheItemsOperatingSystems()
        {
            var a = Host.Sql("insert into bizgazewelvivia_operatingsystems (operatingsystemname, groupname) values ('Mkt8 Debian', 'test-mkt8') returning operatingsystemid");
            var b = Host.Sql("insert into bizgazewelvivia_operatingsystems (operatingsystemname, groupname) values ('Mkt8 Alma', 'test-mkt8') returning operatingsystemid");
            // The form takes OS ids joined by '|'. osobj keeps their names in the same order as
            // JSON.
            var saved = await Form("Bizgaze_WelviVia_Servers_MarketPlace_App_MarketPlace_CreateForm", new { appname = "Mkt8 app", os = a + "|" + b });
            Assert.Equal(ResponseStatus.Success, saved.Status);
            dynamic os = JsonConvert.DeserializeObject((string)Host.Sql("select osobj from bizgazewelvivia_marketplace where marketplaceid = @i", ("i", saved.Result)));
            Assert.Equal("Mkt8 Debian", (string)os[0].OperatingSystemName);
            Assert.Equal("Mkt8 Alma", (string)os[1].OperatingSystemName);
        }

        [Fact]
        public async Task MarketPlaceFormStoresAnEmptyListWithoutOperatingSystem()
        {
            // With no OS the stored osobj is the empty JSON array, not null.
            var saved = await Form("Bizgaze_WelviVia_Servers_MarketPlace_App_MarketPlace_CreateForm", new { appname = "Mkt8 bare app" });
            Assert.Equal(ResponseStatus.Success, saved.Status);
            Assert.Equal("[]", Host.Sql("select osobj from bizgazewelvivia_marketplace where marketplaceid = @i", ("i", saved.Result)));
        }

        [Fact]
        public async Task MarketPlaceProviderRefusesAnItemThatIsNotStored()
        {
            Host.Start();
            var type = PluginHost.FormActionProviders.Find(t => t.Name == "MarketPlacePostActionProvider");
            var provider = (IFormActionProvider)Activator.CreateInstance(type);
            // No marketplace row has a negative key, so the post-action provider, called directly,
            // must fail its lookup.
            var result = await provider.ExecuteAsync(new ActionRequest { Identity = PluginHost.Identity() }, new FormActionProviderObject { DefaultPKValue = -8801 });
            Assert.Equal(ResponseStatus.Error, result.Status);
            Assert.Equal("marketplace Info Doesnot exist", result.Message);
        }

        private static async Task<long> DcWithSerialItemAsync(int dcTypeId)
        {
            // Serial numbers come from this series, so the stock rows are numbered SN8-1, SN8-2.
            var series = Host.Sql("insert into unibase_series (prefix) values ('SN8-') returning seriesid");
            var item = Host.Sql("insert into bizgazetransact_items (itemname, enableserialno, seriestypeid, snoseriesid) values ('Dc8 server', true, 3, @s) returning itemid", ("s", series));
            // The DC is inserted with type 0, and the form save then sets the type under test.
            var dc = (long)Host.Sql("insert into bizgazetransact_dcs (dctypeid) values (0) returning dcid");
            // Two packs with two delivered: one stock row each, quantity 1 apiece, for inward type
            // 1.
            Host.Sql("insert into bizgazetransact_dcitems (dcid, itemid, packs, in_deliveredqty) values (@d, @i, 2, 2)", ("d", dc), ("i", item));
            var saved = await Form(DcForm, new { dcid = dc, dctypeid = dcTypeId, shiptoaddressid = 8801 });
            Assert.Equal(ResponseStatus.Success, saved.Status);
            return dc;
        }

        [Fact]
        public async Task InwardDcFormRegistersSerialNumberedStock()
        {
            var dc = await DcWithSerialItemAsync(1);
            Assert.Equal("SN8-1,SN8-2", Host.Sql("select string_agg(s.serialno, ',' order by s.serialno) from bizgazetransact_stocks s " +
                "inner join bizgazetransact_dcitems di on di.dcitemid = s.inwarddcitemid where di.dcid = @d", ("d", dc)));
        }

        [Fact]
        public async Task InwardDcFormGivesEachPacksStockRowItsShareOfTheQuantity()
        {
            var dc = await DcWithSerialItemAsync(1);
            Assert.Equal("1,1", Host.Sql("select string_agg(s.quantity::int::text, ',') from bizgazetransact_stocks s " +
                "inner join bizgazetransact_dcitems di on di.dcitemid = s.inwarddcitemid where di.dcid = @d", ("d", dc)));
        }

        [Fact]
        public async Task InwardDcFormOfAnotherTypeQueuesNoSerialNumbers()
        {
            // Type 2 is saved through the same form but gets no stock rows.
            var dc = await DcWithSerialItemAsync(2);
            Assert.Equal(0L, Host.Sql("select count(*) from bizgazetransact_stocks s inner join bizgazetransact_dcitems di on di.dcitemid = s.inwarddcitemid where di.dcid = @d", ("d", dc)));
        }

        [Fact]
        public async Task CustomerFormDefaultsTheBranchAndCompletesTheCustomer()
        {
            // Makes sure at least one branch exists for the branchid 0 default to fall on.
            Host.Sql("insert into bizgazecrm_branches (branchid, branchname) values (8801, 'Cust8 branch') on conflict do nothing");
            // The default branch is completed from a 'Hyderabad' address.
            Host.Sql("insert into bizgazecrm_contactaddress (aliasname) values ('Hyderabad')");
            var saved = await Form(CustomerForm, new { contactname = "Cust8", designationid = 0, branchid = 0 });
            Assert.Equal(ResponseStatus.Success, saved.Status);
            var id = saved.Result;
            // Branch 0 is replaced by the lowest branchid, and the new customer follows itself.
            Assert.Equal(Host.Sql("select min(branchid) from bizgazecrm_branches"), Host.Sql("select branchid from bizgazecrm_contacts where contactid = @c", ("c", id)));
            Assert.Equal(1L, Host.Sql("select count(*) from unibase_followers where followid = @c and userid = @c", ("c", id)));
            Assert.Equal("Hyderabad", Host.Sql("select a.aliasname from bizgazecrm_contacts c inner join bizgazecrm_userbranches ub on ub.userid = c.contactid and ub.branchid = c.defaultbranchid " +
                "inner join bizgazecrm_contactaddress a on a.contactaddressid = ub.branchid where c.contactid = @c", ("c", id)));
            // Saving the same customer again must not add a second user branch.
            await Form(CustomerForm, new { contactid = id, contactname = "Cust8", designationid = 0, branchid = 0 });
            Assert.Equal(1L, Host.Sql("select count(*) from bizgazecrm_userbranches where userid = @c", ("c", id)));
        }

        [Fact]
        public async Task CustomerFormSavesACustomerWithoutDesignation()
        {
            Host.Sql("insert into bizgazecrm_contactaddress (aliasname) values ('Hyderabad')");
            var saved = await Form(CustomerForm, new { contactname = "Cust8d", branchid = 0 });
            Assert.Equal(ResponseStatus.Success, saved.Status);
        }

        [Fact]
        public async Task CustomerFormFailsWithoutTheDefaultBranchAddress()
        {
            Host.Start();
            var request = new ActionRequest { Identity = PluginHost.Identity() };
            using (await request.BeginTransactionAsync())
            {
                // Rolled back at the end, so the other tests keep their addresses.
                await Db.ExecuteAsync(request.Transaction, "delete from bizgazecrm_contactaddress where aliasname = 'Hyderabad'", null);
                // The form manager is called with the same request, so the save runs inside this
                // transaction and sees the uncommitted delete.
                var forms = DependencyConfig.Resolve<IFormManager>();
                var form = await forms.GetFormAsync(SelectRequest.FromRequest(request), CustomerForm);
                var saved = await forms.SaveDynamicFormAsync(request, form.Result.FormId, JsonConvert.DeserializeObject<ExpandoObject>("{\"contactname\": \"Cust8b\", \"designationid\": 0, \"branchid\": 8801}"));
                Assert.Equal(ResponseStatus.Error, saved.Status);
                Assert.Equal("default branch info doesn't exists", saved.Message);
            }
        }
    }
}
