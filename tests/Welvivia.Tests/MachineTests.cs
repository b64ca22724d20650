/*
 * Exercises the plug-in's machine jobs end to end against the shared test database and the stubbed
 * outside services. Each test seeds its own rows through SiteSql, usually adds a machine through
 * MachineSql, then calls a job through Host.Call, PluginHost.FormAsync or the resolved manager. It
 * then checks the database rows and the stub_outsideservice rows that hold VM, BMC and snippet
 * state. Because every test uses its own n, rows of different tests never share names or ids, and
 * the assembly-wide setting in the host fixture runs the tests one after another on the same
 * database.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Unibase.Platform.Data;
using Unibase.Platform.Host;
using Welvivia.Infos;
using Xunit;

namespace Welvivia.Tests
{
    /// <summary>Machine lifecycle jobs. Test n owns branch 96000+n, cluster c6-n, node pve6-n (BMC ilo6-n), VM 7000+n.</summary>
    public class MachineTests
    {
        /// <summary>
        /// Seeds one site for n: a branch and a cluster, and one server in the 'Start' stage of the
        /// Servers app with 12 cores (2 allotted), RAM 64 and storage 500. It also adds one storage
        /// with 400 free and 100 used, one private and one public IP in the branch, an OS image of
        /// size 20 and a block of RAM 2 and storage 25. The server insert cross joins the cluster
        /// with the filtered stages, so if that app or its 'Start' stage is absent, no server row
        /// is made and every later lookup by hostname finds nothing.
        /// </summary>
        private const string SiteSql = @"
insert into bizgazecrm_branches (branchid, branchname) values (96000 + @n, 'b6-' || @n);
insert into bizgazewelvivia_clusters (clustername, branchid) values ('c6-' || @n, 96000 + @n);
insert into bizgazewelvivia_servers (servername, hostname, ilo, clusterid, availcores, allottedcores, numberofcores, ram, storage, installedappid, stageid)
  select 's6-' || @n, 'pve6-' || @n, 'ilo6-' || @n, c.clusterid, 10, 2, 12, 64, 500, st.installedappid, st.stageid from bizgazewelvivia_clusters c, unibase_stages st
  join unibase_apps a on a.installedappid = st.installedappid where c.clustername = 'c6-' || @n and a.uniquename = 'Bizgaze_WelviVia_Servers_Servers_App_Servers' and st.stagename = 'Start';
insert into bizgazewelvivia_storages (serverid, storagename, availablestorage, consumedstorage) select serverid, 'local-' || @n, 400, 100 from bizgazewelvivia_servers where hostname = 'pve6-' || @n;
insert into bizgazewelvivia_ippool (privateip, gatewayip, cidrblock, branchid) values ('10.6.' || @n || '.10', '10.6.' || @n || '.1', 24, 96000 + @n);
insert into bizgazewelvivia_publicips (publicip, gatewayip, cidrblock, branchid) values ('203.0.' || @n || '.10', '203.0.' || @n || '.1', 24, 96000 + @n);
insert into bizgazewelvivia_operatingsystems (operatingsystemname, osfilename, imagesize) values ('os6-' || @n, 'os6-' || @n || '.vma', 20);
insert into bizgazewelvivia_blocks (blockname, ram, storage) values ('blk6-' || @n, 2, 25);";

        private const string MachineSql = @"
insert into bizgazewelvivia_machines (machinename, username, password, noofblocks, ram, storage, vmid, branchid, installedappid, stageid, serverid, userid, ippoolid, publicipid,
  storageid, operatingsystemid, machinetype, orderid, duedate, dueamount)
  select 'm6-' || @n, 'root', 'pw6', 2, 4096, 50, 7000 + @n, 96000 + @n, 1, @stage, s.serverid, 1, ip.ippoolid, p.publicipid, st.storageid, os.operatingsystemid, @type, 96000 + @n,
  timezone('utc', now()) - interval '1 day', 100
  from bizgazewelvivia_servers s join bizgazewelvivia_storages st on st.serverid = s.serverid, bizgazewelvivia_ippool ip, bizgazewelvivia_publicips p, bizgazewelvivia_operatingsystems os
  where s.hostname = 'pve6-' || @n and ip.branchid = 96000 + @n and p.branchid = 96000 + @n and os.operatingsystemname = 'os6-' || @n returning machineid;
update bizgazewelvivia_ippool set ipstatus = 6 where branchid = 96000 + @n;
update bizgazewelvivia_publicips set ipstatus = 6 where branchid = 96000 + @n;
insert into stub_outsideservice (kind, key, state) select 'dc.vm', (7000 + @n)::text, jsonb_build_object('vmid', 7000 + @n, 'node', 'pve6-' || @n, 'location', c.clusterid::text,
  'status', @vm::text, 'cpu', 0.5, 'mem', 0) from bizgazewelvivia_clusters c where c.clustername = 'c6-' || @n and @vm::text <> '';";

        /// <summary>
        /// Machine calls this itself, so tests that build a machine never call Site for the same n.
        /// </summary>
        private static void Site(int n) => Host.Sql(SiteSql, ("n", n));

        /// <summary>A machine on site n at the stage of the given ref status, with its VM in the given power state ("" = no VM).</summary>
        private static long Machine(int n, int stage, string vm = "running", int type = 1)
        {
            Site(n);
            // The stage argument goes into the machine's stageid column unchanged; Convert.ToInt64
            // turns whatever numeric type the driver returns into a long.
            return Convert.ToInt64(Host.Sql(MachineSql, ("n", n), ("stage", stage), ("vm", vm), ("type", type)));
        }

        /// <summary>
        /// Walks machine to stage to stage status and returns the refstatusid, the number the tests
        /// compare after each job.
        /// </summary>
        private static int Stage(long machineId) => Convert.ToInt32(Host.Sql("select ss.refstatusid from bizgazewelvivia_machines m join unibase_stages s on s.stageid = m.stageid " +
            "join unibase_stagestatus ss on ss.stagestatusid = s.stagestatusid where m.machineid = @m", ("m", machineId)));

        /// <summary>
        /// Reads one top-level field of the VM's JSON state as text through -&gt;&gt;. The result
        /// is null when the VM row or the field is missing, because `as string` yields null for
        /// both a null result and DBNull.
        /// </summary>
        private static string Vm(int n, string field = "status") =>
            Host.Sql("select state->>@f from stub_outsideservice where kind = 'dc.vm' and key = @k", ("f", field), ("k", (7000 + n).ToString())) as string;

        /// <summary>
        /// Looks the server up by its hostname pve6-n and returns the name of its current stage.
        /// </summary>
        private static string ServerStage(int n) => (string)Host.Sql("select s.stagename from bizgazewelvivia_servers v join unibase_stages s on s.stageid = v.stageid where v.hostname = @h", ("h", "pve6-" + n));

        private static async Task<ActionResponse> Act(string method, long machineId, params (string, string)[] more)
        {
            // Puts machineid first and the extra pairs after it, so callers pass only the
            // job-specific arguments; Host.Call copies them into a dictionary where a later
            // duplicate name overwrites an earlier one.
            var args = new (string, string)[more.Length + 1];
            args[0] = ("machineid", machineId.ToString());
            more.CopyTo(args, 1);
            // The body is null because these jobs take their input from the named arguments; the
            // cast throws if the job returns some other type.
            return (ActionResponse)await Host.Call(method, null, args);
        }

        /// <summary>A user with a contact, a wallet of the given value, a currency and a monthly tenure; the machine becomes theirs.</summary>
        private static void Owner(long machineId, int n, decimal wallet) => Host.Sql(@"
insert into unibasecmn_users (userid, username) values (96000 + @n, 'u6-' || @n);
insert into bizgazecrm_contacts (contactid, contactname) values (96000 + @n, 'u6-' || @n);
insert into bizgazewelvivia_usercurrencies (userid, currencyid) values (96000 + @n, 1);
insert into bizgazewelvivia_tenuretypes (tenuretypename, noofdays) values ('Monthly', 30);
insert into bizgazetransact_wallets (walletno, contactid, walletgroupid, walletvalue) values ('w6-' || @n, 96000 + @n, 6, @w);
update bizgazewelvivia_machines set userid = 96000 + @n, walletid = (select walletid from bizgazetransact_wallets where walletno = 'w6-' || @n),
  tenuretypeid = (select max(tenuretypeid) from bizgazewelvivia_tenuretypes where noofdays = 30)
  where machineid = @m;", ("n", n), ("w", wallet), ("m", machineId));

        /// <summary>
        /// The argument is a LIKE pattern, so % acts as a wildcard. Ordering by reminderid
        /// descending picks the newest match, which skips older reminders left in the shared
        /// database; the result is null when nothing matches.
        /// </summary>
        private static string Reminder(string like) => Host.Sql("select message from unibase_reminders where message like @l order by reminderid desc limit 1", ("l", like)) as string;

        /// <summary>
        /// Builds the create-form JSON for site n by looking up the ids of the site's server, OS
        /// and block, with private and public IP ids left at 0. The given order goes into orderid;
        /// passing 0 lets a test reach the refusal that needs a missing order.
        /// </summary>
        private static string SaveBody(int n, long order) => "{\"machinename\":\"new6-" + n + "\",\"branchid\":" + (96000 + n) + ",\"serverid\":" +
            Host.Sql("select serverid from bizgazewelvivia_servers where hostname = @h", ("h", "pve6-" + n)) + ",\"machinetype\":1,\"operatingsystemid\":" +
            Host.Sql("select operatingsystemid from bizgazewelvivia_operatingsystems where operatingsystemname = @o", ("o", "os6-" + n)) + ",\"blockid\":" +
            Host.Sql("select blockid from bizgazewelvivia_blocks where blockname = @b", ("b", "blk6-" + n)) +
            ",\"noofblocks\":2,\"ippoolid\":0,\"publicipid\":0,\"orderid\":" + order + ",\"ismanual\":false,\"userid\":1,\"installedappid\":1,\"stageid\":1,\"username\":\"root\",\"password\":\"pw\"}";

        [Fact]
        public async Task SaveMachineRunsBothProvidersAndReturnsTheStoredMachine()
        {
            Host.Sql("insert into bizgazewelvivia_publicips (publicip, branchid) values ('198.51.100.61', 96999)");
            Site(61);
            var saved = (ActionResponse<Machine>)await Host.Call("savemachine", SaveBody(61, 96061));
            Assert.Equal(ResponseStatus.Success, saved.Status);
            var m = saved.Result;
            Assert.Equal("10.6.61.10", m.PrivateIp);
            Assert.Equal(4000, m.RAM);
            // Storage 50 is noofblocks 2 times the block's storage of 25.
            Assert.Equal(50, m.Storage);
            Assert.StartsWith("UPID:pve6-61:", m.ProxmoxTaskId);
            Assert.Equal("stopped", Host.Sql("select state->>'status' from stub_outsideservice where kind = 'dc.vm' and key = @k", ("k", m.VMID.ToString())));
            // The chosen private IP is marked with ipstatus 6, as MachineSql does for machines
            // seeded directly.
            Assert.Equal(6, Convert.ToInt32(Host.Sql("select ipstatus from bizgazewelvivia_ippool where ippoolid = @i", ("i", m.IpPoolId))));
            Assert.Equal("203.0.61.10", Host.Sql("select publicip from bizgazewelvivia_publicips where publicipid = @p", ("p", m.PublicIpId)));
            // Allotted cores rise from the seeded 2 to 4; the column comes back as a long, hence
            // 4L.
            Assert.Equal(4L, Host.Sql("select allottedcores from bizgazewelvivia_servers where serverid = @s", ("s", m.ServerId)));
        }

        [Fact]
        public async Task SaveMachineFailsWhenNoStorageOfTheServerIsLargeEnough()
        {
            Site(62);
            // Only 10 is free on the site's single storage, against the 50 that two blocks of 25
            // need, so no storage fits and the error names server s6-62.
            Host.Sql("update bizgazewelvivia_storages set availablestorage = 10 where storagename = 'local-62'");
            var saved = (ActionResponse<Machine>)await Host.Call("savemachine", SaveBody(62, 0));
            Assert.Equal(ResponseStatus.Error, saved.Status);
            Assert.Equal("No storage available in server : s6-62", saved.Message);
        }

        [Fact]
        public async Task PreProviderRefusesAManualMachineWithoutServer()
        {
            Site(85);
            // Zeroes serverid by replacing its digits and sets ismanual to true. The form then
            // goes through PluginHost.FormAsync so the pre-provider's server check is the one that
            // answers.
            var body = Regex.Replace(SaveBody(85, 0), "\"serverid\":\\d+", "\"serverid\":0").Replace("\"ismanual\":false", "\"ismanual\":true");
            var saved = await PluginHost.FormAsync("Bizgaze_WelviVia_Servers_Machines_App_Machines_CreateForm", body);
            Assert.Equal("Server id can not be zero", saved.Message);
        }

        /// <summary>Saves the machine form of site n with the given id set to 0.</summary>
        private static Task<ActionResponse> SaveWithZero(int n, string key)
        {
            Site(n);
            // The regex replaces the numeric value of the named key with 0, so the form refers to
            // an id that matches no row.
            return PluginHost.FormAsync("Bizgaze_WelviVia_Servers_Machines_App_Machines_CreateForm", Regex.Replace(SaveBody(n, 0), "\"" + key + "\":\\d+", "\"" + key + "\":0"));
        }

        [Fact]
        public async Task PreProviderRefusesAMachineWhoseServerIsNotFound() => Assert.Equal("Can not find server info", (await SaveWithZero(94, "serverid")).Message);

        [Fact]
        public async Task PreProviderRefusesAMachineWhoseBlockIsNotFound() => Assert.Equal("Can not find block info", (await SaveWithZero(95, "blockid")).Message);

        [Fact]
        public async Task PreProviderRefusesAMachineWhenNoPrivateIPIsFree()
        {
            Site(87);
            // Marking the site's only private IP with ipstatus 6 leaves the branch with no free
            // private IP.
            Host.Sql("update bizgazewelvivia_ippool set ipstatus = 6 where branchid = 96087");
            var saved = await PluginHost.FormAsync("Bizgaze_WelviVia_Servers_Machines_App_Machines_CreateForm", SaveBody(87, 0));
            Assert.Equal("Private IP not available", saved.Message);
        }

        [Fact]
        public async Task PostProviderRefusesAMachineWithoutOrder()
        {
            Site(63);
            // Order 0 passes the pre-provider checks but makes the post-provider refuse the save
            // with the order message.
            var saved = await PluginHost.FormAsync("Bizgaze_WelviVia_Servers_Machines_App_Machines_CreateForm", SaveBody(63, 0));
            Assert.Equal("Failed to create order", saved.Message);
        }

        [Fact]
        public async Task ConfigMachineConfiguresExtendsAndStartsTheVm()
        {
            // Builds the machine with its VM stopped.
            var id = Machine(64, 2, "stopped");
            var res = (ActionResponse<Machine>)await Host.Call("configmachine", null, ("machineid", id.ToString()));
            Assert.Equal(ResponseStatus.Success, res.Status);
            Assert.Equal("running", Vm(64));
            Assert.Equal("4", Vm(64, "cores"));
            Assert.Equal("ip=10.6.64.10/24,gw=10.6.64.1", Vm(64, "ipconfig0"));
            Assert.Equal("32212254720", Vm(64, "maxdisk"));
            Assert.Equal(4, Stage(id));
        }

        [Fact]
        public async Task ConfigMachineMovesToFailedWhenTheVmIsMissing()
        {
            // An empty vm argument leaves no VM row, so configuring fails. The message ends with
            // the name of the failing step, and the machine lands at ref status 11.
            var id = Machine(65, 2, "");
            var res = (ActionResponse<Machine>)await Host.Call("configmachine", null, ("machineid", id.ToString()));
            Assert.EndsWith(" - in proxmoxdc_configvm", res.Message);
            Assert.Equal(11, Stage(id));
        }

        [Fact]
        public async Task MachineActionStartsTheVmThroughItsStages()
        {
            var id = Machine(66, 6, "stopped");
            // Requests ref status 4 on a machine seeded at 6 with a stopped VM.
            var res = await Act("machineaction", id, ("statusid", "4"), ("isreinstall", "false"));
            Assert.Equal("MachineStarted successfully", res.Result);
            Assert.Equal("running", Vm(66));
            Assert.Equal(4, Stage(id));
            // The audit row is joined on the machine's versionguid; exactly one 'Stage changed to
            // PreStart' entry shows the start passed through that stage.
            Assert.Equal(1L, Host.Sql("select count(*) from unibase_audits a join bizgazewelvivia_machines m on m.versionguid = a.refguid where m.machineid = @m and a.message = 'Stage changed to PreStart'", ("m", id)));
        }

        [Fact]
        public async Task MachineActionRefusesADeletedMachine()
        {
            // A machine seeded at ref status 10 is refused, and the assertion on the VM shows it
            // was left stopped.
            var id = Machine(67, 10, "stopped");
            var res = await Act("machineaction", id, ("statusid", "4"), ("isreinstall", "false"));
            Assert.Equal("Machine was deleted", res.Message);
            Assert.Equal("stopped", Vm(67));
        }

        [Fact]
        public async Task MachineActionGivesTheOldStageBackWhenTheVmIsMissing()
        {
            // Without a VM row the start fails, and the machine must be back at its seeded ref
            // status 6.
            var id = Machine(89, 6, "");
            var res = await Act("machineaction", id, ("statusid", "4"), ("isreinstall", "false"));
            Assert.EndsWith(" - in proxmoxdc_startvm", res.Message);
            Assert.Equal(6, Stage(id));
        }

        [Fact]
        public async Task MachineActionGivesTheOldStageBackWhenTheServerHasNoCluster()
        {
            var id = Machine(91, 6, "stopped");
            // clusterid 0 leaves the server without a cluster; the job refuses with the cluster
            // message and the stage stays at 6.
            Host.Sql("update bizgazewelvivia_servers set clusterid = 0 where hostname = 'pve6-91'");
            var res = await Act("machineaction", id, ("statusid", "4"), ("isreinstall", "false"));
            Assert.Equal("No cluster selected in server of current machine", res.Message);
            Assert.Equal(6, Stage(id));
        }

        [Fact]
        public async Task BareMetalActionsPowersTheServerOffThroughItsBmc()
        {
            // Machine type 2 with no VM row; the power change is checked on the BMC stub row keyed
            // by the server's ilo6-68.
            var id = Machine(68, 4, "", 2);
            var res = await Act("baremetalactions", id, ("statusid", "6"), ("isreinstall", "false"));
            Assert.Equal("MachineStoped successfully", res.Result);
            Assert.Equal("Off", Host.Sql("select state->>'Power' from stub_outsideservice where kind = 'bmc' and key = 'ilo6-68'"));
            Assert.Equal(6, Stage(id));
        }

        [Fact]
        public async Task MountIsoPowersOffMountsTheImageBootsFromItAndPowersOn()
        {
            var id = Machine(86, 1, "", 2);
            // Resolves the plug-in manager from the dependency container and calls MountIsoAsync
            // directly, passing the OS id, the BMC key and the machine id.
            var manager = Unibase.Dependency.DependencyConfig.Resolve<Welvivia.Managers.IWelviviaManager>();
            var os = Convert.ToInt64(Host.Sql("select operatingsystemid from bizgazewelvivia_operatingsystems where operatingsystemname = 'os6-86'"));
            var res = await manager.MountIsoAsync(new ActionRequest { Identity = PluginHost.Identity() }, os, "ilo6-86", id);
            Assert.Equal("ISO mounted Succesfully", res.Result);
            // concat_ws joins power state, mounted image and boot override target with '|', so one
            // assertion covers all three; #>> reads the nested Boot field.
            Assert.Equal("On|os6-86.vma|Cd", Host.Sql("select concat_ws('|', state->>'Power', state->>'Image', state#>>'{Boot,BootSourceOverrideTarget}') from stub_outsideservice where kind = 'bmc' and key = 'ilo6-86'"));
            Assert.Equal(4, Stage(id));
        }

        [Fact]
        public async Task BareMetalActionsRefusesAnUnknownMachine()
        {
            // 9999999 is a machine id that no seeded row uses.
            var res = await Act("baremetalactions", 9999999, ("statusid", "6"), ("isreinstall", "false"));
            Assert.Equal("Machine doesn't exist", res.Message);
        }

        [Fact]
        public async Task UpdateMachineStageToDeleteGivesTheResourcesBackAndRefundsTheUnusedDays()
        {
            var id = Machine(69, 4);
            Owner(id, 69, 0);
            // The owner's wallet starts at 0, order 96069 has a total of 310 and an invoice in the
            // 'Approved' stage, and the due date lies 10 days and an hour ahead. The extra hour
            // keeps a full ten days left while the test runs. The audit row records an earlier
            // 'Stage changed to Start' for the machine.
            Host.Sql("insert into bizgazetransact_orders (orderid, totalamount) values (96069, 310); insert into bizgazetransact_invoices (orderid, installedappid, stageid) " +
                "select 96069, s.installedappid, s.stageid from unibase_stages s join unibase_apps a using (installedappid) where a.uniquename like '%SalesInvoice' and s.stagename = 'Approved'; " +
                "update bizgazewelvivia_machines set duedate = timezone('utc', now()) + interval '10 days 1 hour' where machineid = @m; " +
                "insert into unibase_audits (refguid, message) select versionguid, 'Stage changed to Start' from bizgazewelvivia_machines where machineid = @m", ("m", id));
            var res = await Act("updatemachinestage", id, ("statusid", "10"));
            Assert.Equal(ResponseStatus.Success, res.Status);
            Assert.Equal(10, Stage(id));
            Assert.Equal(0L, Host.Sql("select allottedcores from bizgazewelvivia_servers where hostname = 'pve6-69'"));
            // Server RAM goes from 64 to 68 and free storage from 400 to 450. The machine's 4096
            // RAM is 4 × 1024, and its storage is 50.
            Assert.Equal(68m, Host.Sql("select ram from bizgazewelvivia_servers where hostname = 'pve6-69'"));
            // After the delete both site IPs carry ipstatus 5 instead of the seeded 6, and
            // allotted cores fall from 2 to 0.
            Assert.Equal(5, Host.Sql("select ipstatus from bizgazewelvivia_ippool where branchid = 96069"));
            Assert.Equal(5, Host.Sql("select ipstatus from bizgazewelvivia_publicips where branchid = 96069"));
            Assert.Equal(450m, Host.Sql("select availablestorage from bizgazewelvivia_storages where storagename = 'local-69'"));
            Assert.True((bool)Host.Sql("select deleteddate is not null from bizgazewelvivia_machines where machineid = @m", ("m", id)));
            // The wallet rises from 0 to 100 for the unused days, and the invoice moves to
            // 'Closed'.
            Assert.Equal(100m, Host.Sql("select walletvalue from bizgazetransact_wallets where walletno = 'w6-69'"));
            Assert.Equal("Closed", Host.Sql("select s.stagename from bizgazetransact_invoices i join unibase_stages s on s.stageid = i.stageid where i.orderid = 96069"));
        }

        [Fact]
        public async Task UpdateMachineStageRefusesAStatusWithoutStage()
        {
            var id = Machine(70, 4);
            // Status 99 matches no stage, so the job stops with the stage message.
            var res = await Act("updatemachinestage", id, ("statusid", "99"));
            Assert.Equal("Stage info does not exists", res.Message);
        }

        [Fact]
        public async Task ReinstallRestoresTheNewImageRunsTheScriptAndConfiguresAgain()
        {
            var id = Machine(71, 4);
            // A second OS image, os6-71b with size 10, is the one the machine is reinstalled with.
            Host.Sql("insert into bizgazewelvivia_operatingsystems (operatingsystemname, osfilename, imagesize) values ('os6-71b', 'os6-71b.vma', 10)");
            var market = Host.Sql("insert into bizgazewelvivia_marketplace (appname, script) values ('app6-71', 'apt-get install -y nginx') returning marketplaceid");
            var os = Host.Sql("select operatingsystemid from bizgazewelvivia_operatingsystems where operatingsystemname = 'os6-71b'");
            var res = await Act("reinstallmachine", id, ("osid", os.ToString()), ("marketplaceid", market.ToString()));
            Assert.Equal(ResponseStatus.Success, res.Status);
            Assert.Equal("os6-71b.vma", Vm(71, "archive"));
            Assert.Equal("running", Vm(71));
            // The snippet name carries VM id 7071, which is 7000 + 71, and its stored text must
            // contain the marketplace script's nginx install.
            Assert.Equal("user=win:snippets/7071-cloudinit.yml", Vm(71, "cicustom"));
            Assert.Contains("nginx", (string)Host.Sql("select state->>'text' from stub_outsideservice where kind = 'dc.snippet' and key = 'snippets/7071-cloudinit.yml'"));
            Assert.Equal(4, Stage(id));
        }

        [Fact]
        public async Task ReinstallRefusesAnImageWithoutFile()
        {
            var id = Machine(72, 4);
            // The OS row has no osfilename, so the reinstall is refused and the VM keeps running.
            var os = Host.Sql("insert into bizgazewelvivia_operatingsystems (operatingsystemname) values ('os6-72b') returning operatingsystemid");
            var res = await Act("reinstallmachine", id, ("osid", os.ToString()), ("marketplaceid", "0"));
            Assert.Equal("Please update OS file name", res.Message);
            Assert.Equal("running", Vm(72));
        }

        [Fact]
        public async Task ReinstallKeepsTheOldImageWhenTheVmWouldNotStop()
        {
            // With no VM row the stop before the restore fails, and the machine must still point
            // at its old OS os6-88.
            var id = Machine(88, 4, "");
            var os = Host.Sql("insert into bizgazewelvivia_operatingsystems (operatingsystemname, osfilename, imagesize) values ('os6-88b', 'os6-88b.vma', 10) returning operatingsystemid");
            var res = await Act("reinstallmachine", id, ("osid", os.ToString()), ("marketplaceid", "0"));
            Assert.Equal(ResponseStatus.Error, res.Status);
            Assert.Equal("os6-88", Host.Sql("select o.operatingsystemname from bizgazewelvivia_machines m join bizgazewelvivia_operatingsystems o using (operatingsystemid) where m.machineid = @m", ("m", id)));
        }

        [Fact]
        public async Task UpdateMachineDescriptionChangesTheOwnersMachine()
        {
            var id = Machine(73, 4);
            // userid 1 matches the userid MachineSql gives every machine, so the update applies
            // and also sets isbackupenabled, which the where clause of the check requires.
            var res = (ActionResponse)await Host.Call("updatemachinedescription", "{\"machineid\":" + id + ",\"userid\":1,\"description\":\"web6\",\"isbackupenabled\":true}");
            Assert.Equal(ResponseStatus.Success, res.Status);
            Assert.Equal("web6", Host.Sql("select description from bizgazewelvivia_machines where machineid = @m and isbackupenabled", ("m", id)));
        }

        [Fact]
        public async Task UpdateMachineDescriptionLeavesAnotherUsersMachine()
        {
            var id = Machine(74, 4);
            // userid 2 is not the owner, so description stays NULL, which ExecuteScalar returns as
            // DBNull.Value.
            await Host.Call("updatemachinedescription", "{\"machineid\":" + id + ",\"userid\":2,\"description\":\"web6\",\"isbackupenabled\":true}");
            Assert.Equal(DBNull.Value, Host.Sql("select description from bizgazewelvivia_machines where machineid = @m", ("m", id)));
        }

        [Fact]
        public async Task GetVirtualMachinesSyncsStagesRemindsAndStoresTheDetails()
        {
            var id = Machine(75, 6, "running");
            // Puts the server in the Servers app's 'Stop' stage so the sweep can be seen moving it
            // back to 'Start' when its VM reports running.
            Host.Sql("update bizgazewelvivia_servers set stageid = (select s.stageid from unibase_stages s join unibase_apps a using (installedappid) where a.uniquename = 'Bizgaze_WelviVia_Servers_Servers_App_Servers' and s.stagename = 'Stop') where hostname = 'pve6-75'");
            // The threshold row sets cpuusage to 10; the stub VM's cpu of 0.5 shows up as 50 in
            // the reminder, which is above 10.
            Host.Sql("insert into bizgazecrm_contacts (contactid, contactname) values (96075, 'c6-75'); insert into bizgazewelvivia_notificationthresholds (machineid, contactid, cpuusage) values (@m, 96075, 10)", ("m", id));
            var res = (ActionResponse)await Host.Call("getvirtualmachines", null, ("start", "true"));
            Assert.Equal(ResponseStatus.Success, res.Status);
            Assert.Equal(4, Stage(id));
            Assert.Equal("Start", ServerStage(75));
            Assert.Equal("Your m6-75 cpu usage - 50 is greater than your threshold criteria", Reminder("Your m6-75 cpu usage%"));
            // The sweep stores each VM's details as a document in unibase_collections, found here
            // by vmid 7075.
            Assert.NotNull(Host.Sql("select 1 from unibase_collections where collection = 'bizgazewelvivia_virtualmachinedetails' and document->>'vmid' = '7075'"));
        }

        /// <summary>A running machine on site n whose VM reports the given counts, with a threshold row of the given disk-read threshold.</summary>
        private static void Watched(int n, string counts, int diskRead)
        {
            // Seeds a machine at ref status 4 with a running VM.
            var id = Machine(n, 4, "running");
            // The jsonb || operator merges the given counters into the stub VM state, adding new
            // fields and overwriting existing ones.
            Host.Sql("update stub_outsideservice set state = state || @c::jsonb where kind = 'dc.vm' and key = @k", ("c", counts), ("k", (7000 + n).ToString()));
            // The threshold row sets cpuusage to 0 and diskiorate to the given disk-read
            // threshold.
            Host.Sql("insert into bizgazecrm_contacts (contactid, contactname) values (96000 + @n, 'c6-' || @n); insert into bizgazewelvivia_notificationthresholds (machineid, contactid, cpuusage, diskiorate) values (@m, 96000 + @n, 0, @d)",
                ("n", n), ("m", id), ("d", diskRead));
        }

        [Fact]
        public async Task GetVirtualMachinesReadsByteCountsAboveTwoGigabytes()
        {
            // 3000000000 exceeds Int32.MaxValue (2147483647), so the sweep only succeeds if it
            // reads these byte counts into a wider type.
            Watched(92, "{\"disk\":3000000000,\"netin\":3000000000}", 0);
            var res = (ActionResponse)await Host.Call("getvirtualmachines", null, ("start", "true"));
            Assert.Equal(ResponseStatus.Success, res.Status);
        }

        [Fact]
        public async Task GetVirtualMachinesRemindsOfDiskReadsAboveTheThreshold()
        {
            // A diskread of 500 against a threshold of 10 must produce the DiskRead reminder.
            Watched(93, "{\"diskread\":500}", 10);
            await Host.Call("getvirtualmachines", null, ("start", "true"));
            Assert.Equal("Your m6-93 DiskRead - 500 is greater than your threshold criteria", Reminder("Your m6-93 DiskRead%"));
        }

        [Fact]
        public async Task GetVirtualMachinesPutsTheServersOfAnUnreachableClusterInTheErrorStage()
        {
            Machine(76, 4, "running");
            // The BMC stub for ilo6-76 reports power off, and the sweep must then move the server
            // to 'Critical'.
            Host.Sql("insert into stub_outsideservice (kind, key, state) values ('bmc', 'ilo6-76', '{\"Power\":\"Off\"}')");
            await Host.Call("getvirtualmachines", null, ("start", "true"));
            Assert.Equal("Critical", ServerStage(76));
        }

        [Fact]
        public async Task GetVirtualMachinesReportsAnUnreachableClusterWhoseServersHaveNoErrorStage()
        {
            Site(90);
            // Moves the server into a new app whose only stages are st6-90-1 and st6-90-2, so the
            // sweep has no error stage to move it to while its BMC reports power off.
            Host.Sql(@"insert into unibase_apps (appkeyid, uniquename) values (2, 'app6-90');
insert into unibase_stages (stagestatusid, stagename, installedappid) select n, 'st6-90-' || n, installedappid from unibase_apps, (values (1), (2)) v(n) where uniquename = 'app6-90';
update bizgazewelvivia_servers set installedappid = s.installedappid, stageid = s.stageid from unibase_stages s where hostname = 'pve6-90' and s.stagename = 'st6-90-1';
insert into stub_outsideservice (kind, key, state) values ('bmc', 'ilo6-90', '{""Power"":""Off""}')");
            // The finally block deletes the server even if the assertion fails, so
            // getvirtualmachines calls in later tests do not meet this server again.
            try
            {
                var res = (ActionResponse)await Host.Call("getvirtualmachines", null, ("start", "true"));
                Assert.Equal(ResponseStatus.Error, res.Status);
            }
            finally
            {
                Host.Sql("delete from bizgazewelvivia_servers where hostname = 'pve6-90'");
            }
        }

        [Fact]
        public async Task DeleteMachineInVmStopsTheVmOfARecentlyDeletedMachine()
        {
            var id = Machine(77, 4, "running");
            // Marks the machine deleted one day ago; Act needs a machine id, so 0 is passed, and
            // the machine is picked up through its deleteddate.
            Host.Sql("update bizgazewelvivia_machines set deleteddate = timezone('utc', now()) - interval '1 day' where machineid = @m", ("m", id));
            var res = await Act("deletemachineinvm", 0);
            Assert.Equal("stopped", Vm(77));
            Assert.Equal(10, Stage(id));
            // The result text lists machines that were already at the delete stage; m6-77 was not,
            // so it is absent while its VM is stopped and its stage becomes 10.
            Assert.DoesNotContain("m6-77", (string)res.Result);
        }

        [Fact]
        public async Task DeleteMachineInVmReportsAMachineAlreadyInTheDeleteStage()
        {
            var id = Machine(78, 10, "running");
            Host.Sql("update bizgazewelvivia_machines set deleteddate = timezone('utc', now()) - interval '1 day' where machineid = @m", ("m", id));
            var res = await Act("deletemachineinvm", 0);
            // m6-78 was seeded at ref status 10, so it appears in the list and its VM is left
            // running.
            Assert.Contains(", m6-78", (string)res.Result);
            Assert.Equal("running", Vm(78));
        }

        [Fact]
        public async Task MachinesDueDateRenewsAMachineTheWalletCovers()
        {
            // Machine type 2, one day past due, with a wallet of 500.
            var id = Machine(79, 4, "running", 2);
            Owner(id, 79, 500);
            await Act("machinesduedate", 0);
            // 400 is the wallet's 500 less the machine's due amount of 100 from MachineSql.
            Assert.Equal(400m, Host.Sql("select walletvalue from bizgazetransact_wallets where walletno = 'w6-79'"));
            // A 30-day Monthly tenure added to yesterday's due date gives 29 days ahead; the
            // 27-day bound leaves some slack.
            Assert.True((bool)Host.Sql("select duedate > timezone('utc', now()) + interval '27 days' from bizgazewelvivia_machines where machineid = @m", ("m", id)));
        }

        [Fact]
        public async Task MachinesDueDateRemindsOfAMachineThatCouldNotRenew()
        {
            var id = Machine(80, 4, "running", 2);
            Owner(id, 80, 500);
            // Without the user's currency row the renewal cannot complete, and the reminder names
            // the machine id inside brackets.
            Host.Sql("delete from bizgazewelvivia_usercurrencies where userid = 96080");
            await Act("machinesduedate", 0);
            Assert.NotNull(Reminder("[%" + id + "%]  machinestage not updated"));
        }

        [Fact]
        public async Task MachinesOverDueDateStopsAndHoldsMachinesTheWalletDoesNotCover()
        {
            var id = Machine(81, 4, "running");
            Owner(id, 81, 10);
            // The machine is three days past due with a wallet of 10, below its due amount of 100.
            Host.Sql("update bizgazewelvivia_machines set duedate = timezone('utc', now()) - interval '3 days' where machineid = @m", ("m", id));
            await Act("machinesoverduedate", 0);
            Assert.Equal("stopped", Vm(81));
            // The overdue machine must end up with its VM stopped, ref status 12 and onholdeddate
            // set.
            Assert.Equal(12, Stage(id));
            Assert.True((bool)Host.Sql("select onholdeddate is not null from bizgazewelvivia_machines where machineid = @m", ("m", id)));
        }

        [Fact]
        public async Task MachinesOverDueDateRemindsOfAMachineWhoseVmWouldNotStop()
        {
            // No VM row, so the stop fails, and the reminder lists the machine id.
            var id = Machine(82, 4, "");
            Owner(id, 82, 10);
            Host.Sql("update bizgazewelvivia_machines set duedate = timezone('utc', now()) - interval '3 days' where machineid = @m", ("m", id));
            await Act("machinesoverduedate", 0);
            Assert.NotNull(Reminder(" machine Stop action Error Machineids  : [%" + id + "%"));
        }

        [Fact]
        public async Task MachinesDeleteStageUpdateDeletesMachinesHeldTooLong()
        {
            var id = Machine(83, 12, "stopped");
            Owner(id, 83, 10);
            // The due date is 11 days past and the machine has been on hold for 8 days.
            Host.Sql("update bizgazewelvivia_machines set duedate = timezone('utc', now()) - interval '11 days', onholdeddate = timezone('utc', now()) - interval '8 days' where machineid = @m", ("m", id));
            await Act("machinesdeletestageupdate", 0);
            Assert.Equal(10, Stage(id));
            // Deleting the machine returns its private IP to ipstatus 5.
            Assert.Equal(5, Host.Sql("select ipstatus from bizgazewelvivia_ippool where branchid = 96083"));
        }

        [Fact]
        public async Task MachinesDeleteStageUpdateRemindsOfAMachineWithoutServer()
        {
            var id = Machine(84, 12, "stopped");
            Owner(id, 84, 10);
            // serverid 0 leaves the machine without a server, so it stays at ref status 12 and a
            // reminder names it.
            Host.Sql("update bizgazewelvivia_machines set serverid = 0, duedate = timezone('utc', now()) - interval '11 days', onholdeddate = timezone('utc', now()) - interval '8 days' where machineid = @m", ("m", id));
            await Act("machinesdeletestageupdate", 0);
            Assert.NotNull(Reminder("[%" + id + "%]  machinestage not updated"));
            Assert.Equal(12, Stage(id));
        }
    }
}
