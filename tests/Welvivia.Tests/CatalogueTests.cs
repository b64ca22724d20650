using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Unibase.Core.Helpers.AutoComplete;
using Unibase.Platform.Data;
using Welvivia.Infos;
using Xunit;
using FileInfo = Unibase.Helpers.FileHelper.Infos.File;

namespace Welvivia.Tests
{
    public class CatalogueTests
    {
        /// <summary>Items, prices, taxes, a contact with an address and currency, and a data centre with one server of 12 free cores (all ids 44xxxx).</summary>
        private static void Seed() => Host.Sql(@"
            delete from bizgazetransact_items where itemid in (440001, 440002); delete from bizgazetransact_taxes where taxgroupid = 440200;
            delete from bizgazetransact_taxgroups where taxgroupid = 440200; delete from bizgazewelvivia_tenuretypes where tenuretypeid in (440300, 440301);
            delete from bizgazecmn_lobs where lobid = 440400; delete from bizgazetransact_pricelists where pricelistid in (440500, 440501, 440502);
            delete from bizgazetransact_pricevalues where pricelistid in (440500, 440501, 440502); delete from bizgazetransact_planitems where itemid = 440002; delete from bizgazewelvivia_blocks where blockid = 440600;
            delete from bizgazecrm_contactaddress where contactaddressid in (440700, 440900); delete from bizgazewelvivia_usercurrencies where userid = 440700;
            delete from bizgazecrm_cities where cityid = 440901; delete from bizgazecrm_districts where districtid = 440902; delete from bizgazecrm_states where stateid = 440903;
            delete from bizgazetransact_dcs where dcid = 440910; delete from bizgazetransact_dcitems where dcitemid in (440911, 440912);
            delete from bizgazetransact_stocks where stockid in (440913, 440914); delete from bizgazewelvivia_servers where serverid in (440915, 440916);
            delete from bizgazewelvivia_storages where serverid = 440915; delete from bizgazewelvivia_ippool where branchid = 440900; delete from bizgazewelvivia_publicips where countryid = 440904;
            insert into bizgazetransact_items (itemid, itemname, productid, taxgroupid) values (440001, 'Block', 440100, 440200), (440002, 'Bare metal 44', 440101, 440200);
            insert into bizgazetransact_taxgroups values (440200, 'GST'); insert into bizgazetransact_taxes (taxgroupid, displaytext, rate) values (440200, 'CGST', 9), (440200, 'SGST', 9);
            insert into bizgazewelvivia_tenuretypes values (440300, 'Monthly', 30), (440301, 'Yearly', 365); insert into bizgazecmn_lobs values (440400, 0);
            insert into bizgazetransact_pricelists (pricelistid, pricelistdate, currencyid, tenuretypeid, lobid) values (440500, '2024-01-01', 1, 440300, 440400), (440501, '2024-01-01', 1, 440301, 440400);
            insert into bizgazetransact_pricevalues values (440500, 440001, 100), (440501, 440001, 1000), (440500, 440002, 500), (440501, 440002, 5000);
            insert into bizgazewelvivia_blocks (blockid, blockname, productid) values (440600, '4 cores', 440100);
            insert into bizgazecrm_contactaddress (contactaddressid, aliasname, contactid, cityid) values (440700, 'Home', 440700, 0), (440900, 'DC 44', 0, 440901);
            insert into bizgazewelvivia_usercurrencies (userid, currencyid) values (440700, 1);
            insert into bizgazecrm_cities values (440901, 440902); insert into bizgazecrm_districts values (440902, 440903); insert into bizgazecrm_states values (440903, 440904);
            insert into bizgazetransact_dcs (dcid, dctypeid, shipbranchid, stageid) values (440910, 1, 440900, 4);
            insert into bizgazetransact_dcitems values (440911, 440910, 440001), (440912, 440910, 440002); insert into bizgazetransact_stocks values (440913, 440911), (440914, 440912);
            insert into bizgazewelvivia_servers (serverid, servername, labelname, numberofcores, allottedcores, availcores, stockid, stageid, itemid)
              values (440915, 'srv-44', 'VM host', 16, 4, 12, 440913, 1, 440001), (440916, 'bm-44', 'BM 44', 8, 0, 8, 440914, 2, 440002);
            insert into bizgazewelvivia_storages (serverid, availablestorage) values (440915, 1000);
            insert into bizgazewelvivia_ippool (privateip, branchid) values ('10.44.0.1', 440900); insert into bizgazewelvivia_publicips (publicip, countryid) values ('203.0.113.44', 440904)");

        /// <summary>Three machines on server 440917 (vmids 44101-44103), the first with synced VM details.</summary>
        private static void SeedMachines() => Host.Sql(@"
            delete from bizgazewelvivia_machines where serverid = 440917; delete from unibase_collections where document->>'vmid' = '44101';
            insert into bizgazewelvivia_machines (machinename, serverid, vmid, stageid, installedappid) values ('vm-44a', 440917, 44101, 4, 1), ('vm-44b', 440917, 44102, 4, 1), ('vm-44c', 440917, 44103, 4, 1);
            insert into unibase_collections values ('bizgazewelvivia_virtualmachinedetails', '{""vmid"": 44101, ""status"": ""running""}')");

        private static JsonElement Rows(object response) => JsonDocument.Parse(((SelectResponse<string>)response).Result).RootElement;

        private static async Task<SelectResponse<T>> Call<T>(string method, params (string, string)[] p) => (SelectResponse<T>)await Host.Call(method, null, p);

        [Fact]
        public async Task GetSshKeyGivesANewKeyPairEachCall()
        {
            var first = (SelectResponse<object>)await Host.Call("getsshkey");
            var second = (SelectResponse<object>)await Host.Call("getsshkey");
            dynamic a = first.Result, b = second.Result;
            Assert.StartsWith("-----BEGIN RSA PRIVATE KEY-----", (string)a.privateKey);
            Assert.StartsWith("ssh-rsa AAAA", (string)a.publicKey);
            Assert.EndsWith(" root", (string)a.publicKey);
            Assert.NotEqual((string)a.publicKey, (string)b.publicKey);
        }

        [Fact]
        public async Task GetOperatingSystemsListsTheStoredRows()
        {
            Host.Sql("delete from bizgazewelvivia_operatingsystems where groupname = 'test-os'");
            Host.Sql("insert into bizgazewelvivia_operatingsystems (operatingsystemname, osfilename, groupname) values ('Debian 12', 'debian12.tar.zst', 'test-os'), ('Alma 9', 'alma9.tar.zst', 'test-os')");
            var response = (SelectResponse<List<OperatingSystem>>)await Host.Call("getoperatingsystems");
            var names = response.Result.Where(o => o.GroupName == "test-os").Select(o => o.OperatingSystemName).OrderBy(n => n);
            Assert.Equal(new[] { "Alma 9", "Debian 12" }, names);
        }

        [Fact]
        public async Task ServerAvailabilitySumsFreeCoresPerLocation()
        {
            Seed();
            var rows = Rows(await Host.Call("getserveravailability", null, ("noofcores", "4"), ("isbaremetal", "false"), ("storagesize", "10")));
            var dc = rows.EnumerateArray().Single(r => r.GetProperty("location").GetString() == "DC 44");
            Assert.Equal(12, dc.GetProperty("availblocks").GetDecimal());
        }

        [Fact]
        public async Task ServerAvailabilityInfoReadsItsTable()
        {
            Host.Start();
            Assert.Empty((await Unibase.Platform.Managers.Db.InfoAsync<ServerAvailability>(new SelectRequest())).Rows);
        }

        [Fact]
        public async Task ServerAvailabilityRejectsBareMetalWithoutItem()
        {
            var response = await Call<string>("getserveravailability", ("noofcores", "4"), ("isbaremetal", "true"));
            Assert.Equal(("404", ResponseStatus.Error), (response.Code, response.Status));
        }

        [Fact]
        public async Task BlockPriceGivesPricePerTenureInTheContactsCurrencyWithTaxes()
        {
            Seed();
            var rows = Rows(await Host.Call("getblokprice", null, ("blockid", "440600"), ("contactid", "440700"), ("currencyid", "0")));
            var yearly = rows.EnumerateArray().Single(r => r.GetProperty("tenuretypename").GetString() == "Yearly");
            Assert.Equal(1000, yearly.GetProperty("listprice").GetDecimal());
            Assert.Equal("{\"CGST\":9.00,\"SGST\":9.00}", yearly.GetProperty("taxes").GetString());
        }

        [Fact]
        public async Task BlockPriceRejectsNoBlock() => Assert.Equal("Invalid block selection", (await Call<string>("getblokprice", ("contactid", "440700"))).Message);

        [Fact]
        public async Task BareMetalDetailsListsSpecsWithAnActivePrice()
        {
            Seed();
            var rows = Rows(await Host.Call("getbaremetaldetails", null, ("currencytypeid", "1")));
            var bm = rows.EnumerateArray().Single(r => r.GetProperty("itemid").GetInt64() == 440002);
            Assert.Equal(("BM 44", 8), (bm.GetProperty("labelname").GetString(), bm.GetProperty("numberofcores").GetInt64()));
        }

        [Fact]
        public async Task BareMetalDetailsGives404WhenNoPriceInTheCurrency() =>
            Assert.Equal("No bare metals found", (await Call<string>("getbaremetaldetails", ("currencytypeid", "440999"))).Message);

        [Fact]
        public async Task BareMetalPriceGivesPricePerTenureWithTaxes()
        {
            Seed();
            var rows = Rows(await Host.Call("getbaremetalprice", null, ("itemid", "440002"), ("contactid", "440700"), ("currencyid", "1"))).EnumerateArray().ToList();
            Assert.Equal(new[] { 500m, 5000m }, rows.Select(r => r.GetProperty("price").GetDecimal()).OrderBy(p => p));
            Assert.All(rows, r => Assert.Contains("CGST", r.GetProperty("taxes").GetString()));
        }

        [Fact]
        public async Task BareMetalPriceTakesTheLatestListPriceOncePerTenure()
        {
            Seed();
            Host.Sql(@"delete from bizgazetransact_offercontacts where offerid = 440800; delete from bizgazetransact_planvolumes where planid = 440800;
                insert into bizgazetransact_offers values (440800) on conflict do nothing; insert into bizgazetransact_plans values (440800, 440800) on conflict do nothing;
                insert into bizgazetransact_planitems values (440800, 440002); insert into bizgazetransact_offercontacts values (440800), (440800); insert into bizgazetransact_planvolumes values (440800, 50);
                insert into bizgazetransact_pricelists (pricelistid, pricelistdate, currencyid, tenuretypeid, lobid) values (440502, '2025-01-01', 1, 440300, 440400); insert into bizgazetransact_pricevalues values (440502, 440002, 600)");
            var rows = Rows(await Host.Call("getbaremetalprice", null, ("itemid", "440002"), ("contactid", "440700"), ("currencyid", "1"))).EnumerateArray();
            Assert.Equal(new[] { 550m, 4950m }, rows.Select(r => r.GetProperty("price").GetDecimal()).OrderBy(p => p));
        }

        [Fact]
        public async Task BareMetalPriceRejectsNoItem() => Assert.Equal("Invalid item selection", (await Call<string>("getbaremetalprice", ("contactid", "440700"))).Message);

        [Fact]
        public async Task CurrencyTypesListCurrenciesWithTheirCountry()
        {
            Host.Sql("delete from unibase_currency where currencyid = 440010; delete from bizgazecrm_countries where countryid = 440011;" +
                     "insert into bizgazecrm_countries values (440011, 'Testland'); insert into unibase_currency values (440010, 'TST', 2, 'T', 440011)");
            var rows = (List<Dictionary<string, object>>)(await Call<object>("getcurrencytypes")).Result;
            Assert.Equal("Testland", rows.Single(r => (long)r["currencyid"] == 440010)["countryname"]);
        }

        [Fact]
        public async Task CurrencyTypesGive404WhenNoneStored()
        {
            Host.Sql("create table stash_currency as select * from unibase_currency; delete from unibase_currency");
            try { Assert.Equal("404", (await Call<object>("getcurrencytypes")).Code); }
            finally { Host.Sql("insert into unibase_currency select * from stash_currency; drop table stash_currency"); }
        }

        [Fact]
        public async Task GetMachinesJoinsServerIpsStageAndOrder()
        {
            Seed();
            Host.Sql(@"delete from bizgazewelvivia_machines where machineid = 440020; delete from bizgazetransact_orders where orderid = 440060;
                insert into bizgazetransact_orders (orderid, totalamount, taxamount) values (440060, 250, 45);
                insert into bizgazewelvivia_machines (machineid, machinename, serverid, stageid, branchid, orderid, ippoolid, publicipid)
                  values (440020, 'vm-44', 440915, 4, 440900, 440060, (select ippoolid from bizgazewelvivia_ippool where branchid = 440900), (select publicipid from bizgazewelvivia_publicips where countryid = 440904))");
            var m = (await Call<List<Machine>>("getmachines")).Result.Single(x => x.MachineId == 440020);
            Assert.Equal(("srv-44", "10.44.0.1", "203.0.113.44", "Start", 250m, "DC 44"), (m.ServerName, m.PrivateIp, m.PublicIp, m.StageName, m.OrderAmount, m.BranchName));
        }

        [Fact]
        public async Task BranchDetailsGiveUrlAndToken()
        {
            Host.Sql("delete from bizgazecrm_branches where branchid = 440070; insert into bizgazecrm_branches (branchid, branchname, branchurl, apitoken) values (440070, 'Branch44 North', 'https://dc44.test', 'tok44')");
            dynamic info = (await Call<object>("getbranchdetails", ("branchid", "440070"))).Result;
            Assert.Equal(("https://dc44.test", "tok44"), ((string)info.branchurl, (string)info.apitoken));
        }

        [Fact]
        public async Task BranchDetailsGive404ForAnUnknownBranch() => Assert.Equal("branchinfo doesnot exists", (await Call<object>("getbranchdetails", ("branchid", "440079"))).Message);

        [Fact]
        public async Task AutocompletesGiveMatchingServersAndBranches()
        {
            Seed();
            Host.Sql("delete from bizgazecrm_branches where branchid = 440070; insert into bizgazecrm_branches (branchid, branchname) values (440070, 'Branch44 North')");
            var servers = (await Call<List<Option>>("serversautocomplete", ("term", "SRV-4"))).Result;
            var branches = (await Call<List<Option>>("locationsautocomplete", ("term", "ranch44 n"))).Result;
            Assert.Contains(servers, o => o.Text == "srv-44" && o.Value == "440915");
            Assert.Equal("440070", Assert.Single(branches).Value);
        }

        [Fact]
        public async Task AutocompletesGiveNoDataFoundWhenNothingMatches()
        {
            foreach (var method in new[] { "serversautocomplete", "locationsautocomplete" })
            {
                var option = Assert.Single((await Call<List<Option>>(method, ("term", "zz-no-such-44"))).Result);
                Assert.Equal(("No Data found", ""), (option.Text, option.Value));
            }
        }

        [Fact]
        public async Task WalletsOfAContactAndPayoutsOfAWallet()
        {
            Host.Sql(@"delete from bizgazetransact_wallets where walletid = 440080; delete from bizgazetransact_walletpayouts where walletid = 440080;
                insert into bizgazetransact_wallets (walletid, walletno, contactid, walletvalue) values (440080, 'W44', 440700, 75);
                insert into bizgazetransact_walletpayouts (walletid, payoutvalue, description) values (440080, 50, 'top up'), (440080, 25, 'refund')");
            var wallets = await Call<object>("getwalletsbycontactid", ("contactid", "440700"));
            var payouts = await Call<object>("getwalletpayoutsbywalletid", ("walletid", "440080"));
            Assert.Equal((1, 2), (wallets.TotalRecords, payouts.TotalRecords));
            Assert.Contains("\"WalletNo\":\"W44\"", (string)wallets.Result);
            Assert.Contains("\"Description\":\"refund\"", (string)payouts.Result);
        }

        [Fact]
        public async Task WalletsAndPayoutsRejectAZeroId()
        {
            Assert.Equal("Invalid contact id", (await Call<object>("getwalletsbycontactid")).Message);
            Assert.Equal("Invalid wallet id", (await Call<object>("getwalletpayoutsbywalletid")).Message);
        }

        [Fact]
        public async Task VirtualMachinesForFilterArePagedWithTotalAndVmState()
        {
            SeedMachines();
            var response = (ActionResponse<List<Machine>>)await Host.Call("getvirtualmachinesdataforfilter", "{\"ServerId\": 440917, \"Page\": 1, \"Rows\": 2, \"Stage\": \"1\"}");
            Assert.Equal(3, response.TotalRecords);
            Assert.Equal(new[] { ("vm-44a", "running"), ("vm-44b", "") }, response.Result.Select(m => (m.MachineName, m.ActualStage)));
        }

        [Fact]
        public async Task DownloadDataWritesTheFilteredMachinesAsCsvUnderTheFilesRoot()
        {
            SeedMachines();
            var file = ((SelectResponse<FileInfo>)await Host.Call("downloaddata", "{\"ServerId\": 440917, \"Page\": 1, \"Rows\": 10, \"Stage\": \"1\"}")).Result;
            var lines = Encoding.UTF8.GetString(file.ByteData).Split('\n');
            Assert.Equal("csv", file.FileType);
            Assert.Equal(4, lines.Count(l => l.StartsWith("vm-44") || l.StartsWith("machinename")));
            Assert.EndsWith(",44101,running", lines.Single(l => l.StartsWith("vm-44a")).TrimEnd());
            Assert.True(Directory.Exists(Path.Combine(Unibase.Core.Helpers.LocalFileHelper.Root, "wwwroot/_files/temp/1/Welvivia")));
        }
    }
}
