/*
 * Maps a tracker row that ties a firewall rule to a machine, and builds the query that reads
 * trackers with the machine's name and its public IP and CIDR block. GetQuery starts from the
 * trackers table and left-joins machines, firewall rules and public IPs. The default sort is
 * ascending by tracker id.
 */
using Unibase.Data.Expressions;
using Unibase.Data.Sorting;
using Unibase.Data.Sql;
using Unibase.Platform.Data;

namespace Welvivia.Infos
{
    public class FirewallRuleTracker : BaseInfo, IInfo
    {
        #region Public - Properties
        public enum Property
        {
            FirewallRuleTrackerId
        }
        public long FirewallRuleTrackerId { get; set; }
        public long FirewallRuleId { get; set; }
        public long MachineId { get; set; }
        public string TrackerId { get; set; }
        public string MachineName { get; set; }
        public string PublicIp { get; set; }
        public string DestPort { get; set; }
        public string SrcPort { get; set; }
        public long CidrBlock { get; set; }
        #endregion

        #region Public - Method
        public string __TableName { get { return "bizgazewelvivia_firewallruletrackers"; } }

        public SortList GetDefaultSort() { SortList lstSort = new SortList(); lstSort.Add(new Unibase.Data.Sorting.Sort("firewallruletrackerid", Unibase.Data.Enums.SortOrder.Ascending)); return lstSort; }

        public override Select GetQuery()
        {
            string[] selectedColumns = new string[] {
                    "fwrt.firewallruletrackerid", "fwrt.firewallruleid",
                    "fwrt.machineid", "fwrt.trackerid", "m.machinename" , "pub.publicip", "pub.cidrblock",
                    "fwrt.destport","fwrt.srcport"
                };

            // All joins are left outer, so a tracker with no machine still appears, with null
            // machinename, publicip and cidrblock. The public IP join keys on m.publicipid, so it
            // can match only when the machine join matched. The rules join adds no selected
            // column.
            return new Select("bizgazewelvivia_firewallruletrackers fwrt")
                .LeftOuterJoin("bizgazewelvivia_machines m", Exp.EqColumns("fwrt.machineid", "m.machineid"))
                .LeftOuterJoin("bizgazewelvivia_firewallrules fwr", Exp.EqColumns("fwrt.firewallruleid", "fwr.firewallruleid"))
                .LeftOuterJoin("bizgazewelvivia_publicips pub", Exp.EqColumns("m.publicipid", "pub.publicipid"))
                .Columns(selectedColumns);
        }
        #endregion
    }
}
