using System.Threading.Tasks;
using Unibase.Platform.Data;
using Unibase.Platform.Host;
using Xunit;

namespace Welvivia.Tests
{
    /// <summary>Backups, firewall groups and notification thresholds (issue 7). Rows use ids 77xx.</summary>
    public class BackupFirewallTests
    {
        private const string GroupForm = "Bizgaze_WelviVia_Servers_FirewallGroups_App_FirewallGroups_CreateForm";

        /// <summary>Branch 7701 with cluster 7701 on server 7701 (node pve-b7, firewall 198.51.100.77); server 7702 has no cluster, server 7703 no firewall.</summary>
        private static void Machine(long id, long serverId = 7701, long groupId = 0, bool backups = false)
        {
            // Shared rows use "on conflict do nothing" so tests can run in any order. The machine
            // row is deleted and inserted again so each test starts from its own server, group and
            // backup flag. Server 7702 has cluster 0, and server 7703 has firewall 0.
            Host.Sql(@"insert into bizgazecrm_branches (branchid, branchname, statusid) values (7701, 'bk7', 1) on conflict do nothing;
                insert into bizgazewelvivia_clusters (clusterid, clustername, branchid) values (7701, 'bk7', 7701) on conflict do nothing;
                insert into bizgazewelvivia_firewalls (firewallid, firewallip, apitoken) values (7701, '198.51.100.77', 'tok7') on conflict do nothing;
                insert into bizgazewelvivia_servers (serverid, hostname, clusterid, firewallid) values (7701, 'pve-b7', 7701, 7701), (7702, 'pve-b7x', 0, 7701), (7703, 'pve-b7y', 7701, 0) on conflict do nothing;
                insert into bizgazewelvivia_publicips (publicipid, publicip) values (7701, '203.0.113.77') on conflict do nothing;
                delete from bizgazewelvivia_machines where machineid = @id;
                insert into bizgazewelvivia_machines (machineid, machinename, vmid, serverid, branchid, stageid, publicipid, firewallgroupid, isbackupenabled)
                values (@id, 'bk7-' || @id, @id, @s, 7701, 4, 7701, @g, @b)", ("id", id), ("s", serverId), ("g", groupId), ("b", backups));
        }

        /// <summary>Group with one rule; the machine's tracker row has the same id as the group.</summary>
        private static void Group(long id, int ruleType, string port, string trakerid = "")
        {
            // The old rule, group and tracker of the same id are deleted first, so a test can call
            // Group again. The tracker's machine is id + 5: Group(7701) tracks machine 7706, which
            // the delete test puts in that group.
            Host.Sql(@"delete from bizgazewelvivia_firewallrules where firewallgroupid = @id; delete from bizgazewelvivia_firewallgroups where firewallgroupid = @id;
                delete from bizgazewelvivia_firewallruletrackers where firewallruletrackerid = @id;
                insert into bizgazewelvivia_firewallgroups (firewallgroupid, groupname) values (@id, 'bk7-g' || @id);
                insert into bizgazewelvivia_firewallrules (firewallruleid, firewallgroupid, ruletype, trakerid) values (@id, @id, @t, @k);
                insert into bizgazewelvivia_firewallruletrackers (firewallruletrackerid, firewallruleid, machineid, trackerid, destport) values (@id, @id, @id + 5, 'r' || @id, @p)",
                ("id", id), ("t", ruleType), ("p", port), ("k", trakerid));
        }

        /// <summary>
        /// The upsert resets the firewall to two port forwards; only the one on port 2222 points at
        /// the machines' public IP. A type-1 tracker with any other port finds no forward.
        /// </summary>
        private static void NatAndRule(string rule) => Host.Sql(@"insert into stub_outsideservice (kind, key, state) values
            ('fw.nat', '198.51.100.77', '{""data"":[{""destination"":{""address"":""203.0.113.1"",""port"":""80""}},{""destination"":{""address"":""203.0.113.77"",""port"":""2222""}}]}'),
            ('fw.rule', '198.51.100.77/' || @r, '{}') on conflict (kind, key) do update set state = excluded.state", ("r", rule));

        /// <summary>A machine's tracker on a rule, with tracker id "r" and its id.</summary>
        private static void Tracker(long id, long ruleId, long machineId, string port = "") => Host.Sql(@"delete from bizgazewelvivia_firewallruletrackers where firewallruletrackerid = @id;
            insert into bizgazewelvivia_firewallruletrackers (firewallruletrackerid, firewallruleid, machineid, trackerid, destport) values (@id, @r, @m, 'r' || @id, @p)",
            ("id", id), ("r", ruleId), ("m", machineId), ("p", port));

        /// <summary>A machine with backups on and one single backup taken (its archive name not yet stored); returns the backup's task id.</summary>
        private static async Task<string> Backed(long id)
        {
            // Backups are turned off on every machine so a later run backs up only this one. This
            // machine's old rows and archives are dropped so counts start from zero.
            Host.Sql(@"update bizgazewelvivia_machines set isbackupenabled = false; delete from bizgazewelvivia_machinebackups where machineid = @id;
                delete from stub_outsideservice where key like '7701/pve-b7/vzdump-qemu-' || @id || '-%'", ("id", id));
            Machine(id, backups: true);
            Assert.Equal(ResponseStatus.Success, ((ActionResponse)await Host.Call("createsinglemachinebackup", null, ("machineid", id.ToString()))).Status);
            // processid holds the backup task's upid; tests change that "dc.task" row by this key.
            return (string)Host.Sql("select max(processid) from bizgazewelvivia_machinebackups where machineid = @id", ("id", id));
        }

        private static async Task<ActionResponse> BackupAll(long id)
        {
            // Backups are turned off again after the run, so later runs in other tests leave this
            // machine out.
            var response = (ActionResponse)await Host.Call("createmachinebackups");
            Host.Sql("update bizgazewelvivia_machines set isbackupenabled = false where machineid = @id", ("id", id));
            return response;
        }

        private static object Nat() => Host.Sql("select state::text from stub_outsideservice where kind = 'fw.nat' and key = '198.51.100.77'");

        [Fact]
        public async Task CreateMachineBackupAddsTheVmToTheClustersFirstBackupJob()
        {
            Machine(7701);
            // The job already lists VM 100; the machine's vmid must end up first: "7701,100".
            Host.Sql(@"insert into stub_outsideservice values ('dc.backupjob', '7701/backup-b7', '{""id"":""backup-b7"",""vmid"":""100""}') on conflict (kind, key) do update set state = excluded.state");
            var response = (ActionResponse)await Host.Call("createmachinebackup", null, ("machineid", "7701"));
            Assert.Equal(ResponseStatus.Success, response.Status);
            Assert.Equal("7701,100", Host.Sql("select state->>'vmid' from stub_outsideservice where kind = 'dc.backupjob' and key = '7701/backup-b7'"));
        }

        [Fact]
        public async Task CreateMachineBackupNeedsTheMachinesCluster()
        {
            // Server 7702 has cluster 0.
            Machine(7702, serverId: 7702);
            var response = (ActionResponse)await Host.Call("createmachinebackup", null, ("machineid", "7702"));
            Assert.Equal("No cluster selected in server of current machine", response.Message);
        }

        [Fact]
        public async Task CreateMachineBackupNeedsABackupJobOfTheCluster()
        {
            Machine(7712);
            // Every job of cluster 7701 is removed, including any an earlier test left.
            Host.Sql("delete from stub_outsideservice where kind = 'dc.backupjob' and key like '7701/%'");
            var response = (ActionResponse)await Host.Call("createmachinebackup", null, ("machineid", "7712"));
            Assert.Equal("No backup jobs found- in Create Machine Backups", response.Message);
        }

        [Fact]
        public async Task CreateSingleMachineBackupRecordsTheBackup()
        {
            Machine(7703);
            // The stored backupfilename is the machine name plus "_backup", not the archive file.
            Host.Sql("delete from bizgazewelvivia_machinebackups where machineid = 7703; delete from stub_outsideservice where key like '7701/pve-b7/vzdump-qemu-7703-%'");
            var response = (ActionResponse)await Host.Call("createsinglemachinebackup", null, ("machineid", "7703"));
            Assert.Equal(ResponseStatus.Success, response.Status);
            Assert.Equal("bk7-7703_backup", Host.Sql("select backupfilename from bizgazewelvivia_machinebackups where machineid = 7703"));
            Assert.Equal(1L, Host.Sql("select count(*) from stub_outsideservice where kind = 'dc.archive' and key like '7701/pve-b7/vzdump-qemu-7703-%'"));
        }

        [Fact]
        public async Task CreateSingleMachineBackupNeedsTheMachine()
        {
            // No test inserts machine 7799.
            var response = (ActionResponse)await Host.Call("createsinglemachinebackup", null, ("machineid", "7799"));
            Assert.Equal("Machine info does not exists", response.Message);
        }

        [Fact]
        public async Task CreateMachineBackupsKeepsOnlyTheNewestArchive()
        {
            // Backups are off on every other machine, so the run below backs up only 7704.
            Host.Sql(@"update bizgazewelvivia_machines set isbackupenabled = false; delete from bizgazewelvivia_machinebackups where machineid = 7704;
                delete from stub_outsideservice where key like '7701/pve-b7/vzdump-qemu-7704-%'");
            Machine(7704, backups: true);
            Assert.Equal(ResponseStatus.Success, ((ActionResponse)await Host.Call("createsinglemachinebackup", null, ("machineid", "7704"))).Status);
            await Task.Delay(1100); // archive names carry the second
            // Without the delay, this run could write the same archive key as the single backup,
            // and the single-archive count would prove nothing.
            Assert.Equal(ResponseStatus.Success, ((ActionResponse)await Host.Call("createmachinebackups")).Status);
            Host.Sql("update bizgazewelvivia_machines set isbackupenabled = false where machineid = 7704");
            Assert.Equal(1L, Host.Sql("select count(*) from bizgazewelvivia_machinebackups where machineid = 7704"));
            Assert.StartsWith("bk7-7704_", (string)Host.Sql("select backupname from bizgazewelvivia_machinebackups where machineid = 7704"));
            // The one stored file name must be the archive that is still there.
            Assert.Equal(1L, Host.Sql(@"select count(*) from stub_outsideservice a join bizgazewelvivia_machinebackups b on a.key = '7701/pve-b7/' || b.backupfilename
                where a.kind = 'dc.archive' and b.machineid = 7704 and a.key like '%vzdump-qemu-7704-%'"));
            Assert.Equal(1L, Host.Sql("select count(*) from stub_outsideservice where kind = 'dc.archive' and key like '7701/pve-b7/vzdump-qemu-7704-%'"));
        }

        [Fact]
        public async Task CreateMachineBackupsNeedsTheMachinesClusters()
        {
            // Only machine 7705 has backups on, and its server has no cluster.
            Host.Sql("update bizgazewelvivia_machines set isbackupenabled = false");
            Machine(7705, serverId: 7702, backups: true);
            var response = (ActionResponse)await Host.Call("createmachinebackups");
            Host.Sql("update bizgazewelvivia_machines set isbackupenabled = false where machineid = 7705");
            Assert.Equal("No clusters found", response.Message);
        }

        [Fact]
        public async Task CreateMachineBackupsKeepsTheNewerOfTwoStoredBackups()
        {
            await Backed(7713);
            await Task.Delay(1100);
            Assert.Equal(ResponseStatus.Success, ((ActionResponse)await Host.Call("createsinglemachinebackup", null, ("machineid", "7713"))).Status);
            // Both archive names stored as a run stores them; at an inactive branch the run takes no new backup.
            Host.Sql(@"insert into bizgazecrm_branches (branchid, branchname, statusid) values (7702, 'bk7x', 2) on conflict do nothing;
                update bizgazewelvivia_machines set branchid = 7702 where machineid = 7713;
                update bizgazewelvivia_machinebackups b set backupfilename = substring(t.state->>'log' from 'vzdump-qemu-[^'']*') from stub_outsideservice t
                where t.kind = 'dc.task' and t.key = b.processid and b.machineid = 7713");
            // max gives the newest because names end in yyyy_MM_dd-HH_mm_ss, which sorts by time.
            var newest = Host.Sql("select max(backupfilename) from bizgazewelvivia_machinebackups where machineid = 7713");
            Assert.Equal(ResponseStatus.Success, (await BackupAll(7713)).Status);
            // string_agg equals the single newest name only when exactly one row is left.
            Assert.Equal(newest, Host.Sql("select string_agg(backupfilename, ' ') from bizgazewelvivia_machinebackups where machineid = 7713"));
            Assert.NotNull(Host.Sql("select key from stub_outsideservice where kind = 'dc.archive' and key = '7701/pve-b7/' || @f", ("f", newest)));
        }

        [Fact]
        public async Task CreateMachineBackupsSkipsABackupWhoseTaskIsGone()
        {
            // With its task row gone, the run must still succeed.
            Host.Sql("delete from stub_outsideservice where kind = 'dc.task' and key = @k", ("k", await Backed(7714)));
            Assert.Equal(ResponseStatus.Success, (await BackupAll(7714)).Status);
        }

        [Fact]
        public async Task CreateMachineBackupsSkipsABackupStillRunning()
        {
            // Drops the exit status and marks the task running; the run must skip it and still
            // succeed.
            Host.Sql("update stub_outsideservice set state = state - 'exitstatus' || jsonb_build_object('status', 'running') where kind = 'dc.task' and key = @k", ("k", await Backed(7715)));
            Assert.Equal(ResponseStatus.Success, (await BackupAll(7715)).Status);
        }

        [Fact]
        public async Task CreateMachineBackupsFindsTheArchiveInATaskLogOfOtherLength()
        {
            // Removing log index 7 (the ionice line) moves the archive line from index 8 to 7. The
            // archive must still be found by its text, not by its position.
            Host.Sql("update stub_outsideservice set state = jsonb_set(state, '{log}', (state->'log') - 7) where kind = 'dc.task' and key = @k", ("k", await Backed(7716)));
            Assert.Equal(ResponseStatus.Success, (await BackupAll(7716)).Status);
            Assert.Equal(1L, Host.Sql("select count(*) from bizgazewelvivia_machinebackups where machineid = 7716"));
        }

        [Fact]
        public async Task DeleteFirewallGroupsRemovesRulesPortForwardsAndGroups()
        {
            // A type-1 group goes through the port forwards (its port 2222 is on the firewall). A
            // type-0 group goes through the firewall rule named by its tracker, r7702.
            Group(7701, 1, "2222");
            Group(7702, 0, "22");
            Machine(7706, groupId: 7701);
            Machine(7707, groupId: 7702);
            NatAndRule("r7702");
            var response = (ActionResponse)await Host.Call("deletefirewallgroups", "{\"groupid\":[\"7701\",\"7702\"]}");
            Assert.Equal(ResponseStatus.Success, response.Status);
            Assert.DoesNotContain("203.0.113.77", (string)Nat());
            Assert.Null(Host.Sql("select key from stub_outsideservice where kind = 'fw.rule' and key = '198.51.100.77/r7702'"));
            Assert.Equal(0L, Host.Sql("select count(*) from bizgazewelvivia_machines where machineid in (7706, 7707) and firewallgroupid <> 0"));
            Assert.Equal(0L, Host.Sql("select count(*) from bizgazewelvivia_firewallrules where firewallgroupid in (7701, 7702)"));
            Assert.Equal(0L, Host.Sql("select count(*) from bizgazewelvivia_firewallgroups where firewallgroupid in (7701, 7702)"));
        }

        /// <summary>
        /// Port 9999 is in no port forward, so the delete stops before the machine leaves the
        /// group.
        /// </summary>
        [Fact]
        public async Task DeleteFirewallGroupsStopsWhenThePortForwardIsNotOnTheFirewall()
        {
            Group(7703, 1, "9999");
            Machine(7708, groupId: 7703);
            NatAndRule("r7703");
            var response = (ActionResponse)await Host.Call("deletefirewallgroups", "{\"groupid\":[\"7703\"]}");
            Assert.Equal("Data not found in firewall", response.Message);
            Assert.Equal(7703L, Host.Sql("select firewallgroupid from bizgazewelvivia_machines where machineid = 7708"));
        }

        [Fact]
        public async Task DeleteFirewallGroupsSendsEachTrackerToItsOwnRulesService()
        {
            Group(7712, 1, "2222");
            // Group 7712 also gets a type-0 rule whose tracker r7722 is on machine 7717, port
            // 8080. That tracker must go to the rules service even though its port is in no
            // forward.
            Host.Sql("insert into bizgazewelvivia_firewallrules (firewallruleid, firewallgroupid, ruletype) values (7722, 7712, 0)");
            Tracker(7722, 7722, 7717, "8080");
            Machine(7717, groupId: 7712);
            NatAndRule("r7722");
            var response = (ActionResponse)await Host.Call("deletefirewallgroups", "{\"groupid\":[\"7712\"]}");
            Assert.Equal(ResponseStatus.Success, response.Status);
            Assert.Null(Host.Sql("select key from stub_outsideservice where kind = 'fw.rule' and key = '198.51.100.77/r7722'"));
            Assert.Equal(0L, Host.Sql("select count(*) from bizgazewelvivia_firewallgroups where firewallgroupid = 7712"));
        }

        [Fact]
        public async Task DeleteFirewallGroupsKeepsTheGroupWhileAMachinesRuleIsNotDeleted()
        {
            Group(7713, 0, "22");
            // A second tracker on rule 7713, for machine 7725. Its rule r7723 is never seeded, so
            // its delete fails and the group must stay.
            Tracker(7723, 7713, 7725);
            Machine(7718, groupId: 7713);
            Machine(7725, groupId: 7713);
            NatAndRule("r7713");
            var response = (ActionResponse)await Host.Call("deletefirewallgroups", "{\"groupid\":[\"7713\"]}");
            Assert.Equal(ResponseStatus.Error, response.Status);
            Assert.Equal(7713L, Host.Sql("select firewallgroupid from bizgazewelvivia_machines where machineid = 7725"));
            Assert.Equal(1L, Host.Sql("select count(*) from bizgazewelvivia_firewallgroups where firewallgroupid = 7713"));
        }

        [Fact]
        public async Task SaveNotificationThresholdStoresTheCallersThresholds()
        {
            Host.Sql("delete from bizgazewelvivia_notificationthresholds where machineid = 7709");
            var body = "{\"notificationthresholdid\":0,\"machineid\":7709,\"cpuusage\":85,\"diskiorate\":10,\"incomingtraffic\":5,\"outboundtraffic\":6,\"transferquota\":100.5}";
            var response = (ActionResponse)await Host.Call("savenotificationthreshold", body);
            Assert.Equal(ResponseStatus.Success, response.Status);
            // contactid is not in the body, so the expected 1 comes from the call. transferquota
            // keeps its fraction.
            Assert.Equal("1 85 100.5", Host.Sql("select concat_ws(' ', contactid, cpuusage, transferquota) from bizgazewelvivia_notificationthresholds where machineid = 7709"));
        }

        [Fact]
        public async Task SaveNotificationThresholdFailsForAnUnknownThreshold()
        {
            // No threshold has id 987654, so the save changes no row.
            var body = "{\"notificationthresholdid\":987654,\"machineid\":7709,\"cpuusage\":1,\"diskiorate\":1,\"incomingtraffic\":1,\"outboundtraffic\":1,\"transferquota\":1}";
            var response = (ActionResponse)await Host.Call("savenotificationthreshold", body);
            Assert.Equal(ResponseStatus.Error, response.Status);
            Assert.Contains("No row saved", response.Message);
        }

        [Fact]
        public async Task FirewallGroupFormPutsAddedMachinesInAndTakesRemovedOnesOut()
        {
            // In trakerid, a type-1 rule names a tracker row (7704, with port 2222). A type-0 rule
            // names the firewall rule key directly (77, seeded below).
            Group(7704, 1, "2222", "[{\"machineid\":7709,\"trakerid\":7704}]");
            Host.Sql(@"insert into bizgazewelvivia_firewallrules (firewallruleid, firewallgroupid, ruletype, trakerid) values (7705, 7704, 0, '[{""machineid"":7709,""trakerid"":77}]')");
            Machine(7709, groupId: 7704);
            Machine(7710);
            NatAndRule("77");
            var body = "{\"firewallgroupid\":7704,\"groupname\":\"bk7-g4\",\"machinesadded\":[\"7710\"],\"machinesremoved\":[\"7709\"]}";
            var response = await PluginHost.FormAsync(GroupForm, body);
            Assert.Equal(ResponseStatus.Success, response.Status);
            // Ordered by machineid descending: 7710 is now in group 7704 and 7709 is out.
            Assert.Equal("7704 0", Host.Sql("select string_agg(firewallgroupid::text, ' ' order by machineid desc) from bizgazewelvivia_machines where machineid in (7709, 7710)"));
            Assert.DoesNotContain("203.0.113.77", (string)Nat());
            Assert.Null(Host.Sql("select key from stub_outsideservice where kind = 'fw.rule' and key = '198.51.100.77/77'"));
            // Afterwards neither rule of the group may keep a tracker entry, and both must have
            // status 2.
            Assert.Equal(0L, Host.Sql("select count(*) from bizgazewelvivia_firewallrules where firewallgroupid = 7704 and (trakerid <> '' or statusid <> 2)"));
        }

        [Fact]
        public async Task FirewallGroupFormFailsWhenThePortForwardIsNotOnTheFirewall()
        {
            Group(7706, 1, "4444", "[{\"machineid\":7711,\"trakerid\":7706}]");
            Machine(7711, groupId: 7706);
            NatAndRule("r7706");
            // Here the added and removed lists arrive as JSON text inside strings rather than as
            // arrays, and the form must read them too.
            var body = "{\"firewallgroupid\":7706,\"groupname\":\"bk7-g6\",\"machinesadded\":\"[]\",\"machinesremoved\":\"[\\\"7711\\\"]\"}";
            var response = await PluginHost.FormAsync(GroupForm, body);
            Assert.Equal("Data not found in firewall", response.Message);
        }

        [Fact]
        public async Task FirewallGroupFormDeletesEachOfAMachinesEntriesInARule()
        {
            // One machine has two entries on the same rule, and each needs its own firewall rule
            // deleted.
            Group(7714, 0, "22", "[{\"machineid\":7721,\"trakerid\":77141},{\"machineid\":7721,\"trakerid\":77142}]");
            Machine(7721, groupId: 7714);
            NatAndRule("77141");
            NatAndRule("77142");
            var body = "{\"firewallgroupid\":7714,\"groupname\":\"bk7-g14\",\"machinesadded\":[],\"machinesremoved\":[\"7721\"]}";
            Assert.Equal(ResponseStatus.Success, (await PluginHost.FormAsync(GroupForm, body)).Status);
            Assert.Null(Host.Sql("select key from stub_outsideservice where kind = 'fw.rule' and key = '198.51.100.77/77142'"));
            // Once all of the machine's entries are deleted, the rule's trakerid is left empty.
            Assert.Equal("", Host.Sql("select trakerid from bizgazewelvivia_firewallrules where firewallruleid = 7714"));
        }

        [Fact]
        public async Task FirewallGroupFormTakesOutRemovedMachinesWithoutFirewallEntries()
        {
            Group(7715, 0, "22");
            Machine(7722, groupId: 7715);
            // Group 7715 has no tracker entries, and server 7703 has no firewall, so both machines
            // leave without any firewall call.
            Machine(7723, serverId: 7703, groupId: 7715);
            var body = "{\"firewallgroupid\":7715,\"groupname\":\"bk7-g15\",\"machinesadded\":[],\"machinesremoved\":[\"7722\",\"7723\"]}";
            Assert.Equal(ResponseStatus.Success, (await PluginHost.FormAsync(GroupForm, body)).Status);
            Assert.Equal(0L, Host.Sql("select count(*) from bizgazewelvivia_machines where machineid in (7722, 7723) and firewallgroupid <> 0"));
        }

        [Fact]
        public async Task FirewallGroupFormFailsWhenTheRuleTrackerIsMissing()
        {
            // No tracker row has id 7799.
            Group(7716, 1, "2222", "[{\"machineid\":7724,\"trakerid\":7799}]");
            Machine(7724, groupId: 7716);
            var body = "{\"firewallgroupid\":7716,\"groupname\":\"bk7-g16\",\"machinesadded\":[],\"machinesremoved\":[\"7724\"]}";
            Assert.Equal("No rule tracker found", (await PluginHost.FormAsync(GroupForm, body)).Message);
        }
    }
}
