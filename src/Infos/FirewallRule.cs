/*
 * Maps a firewall rule record and builds a query over the firewall rules table alone, sorted by
 * default on FirewallRuleId ascending. The Property enum names FirewallGroupId and StatusId, which
 * have no matching property on this class but are both selected by GetQuery.
 */
using Unibase.Data.Sorting;
using Unibase.Data.Sql;
using Unibase.Platform.Data;

namespace Welvivia.Infos
{
    public class FirewallRule : BaseInfo, IInfo
    {
        #region Public - Properties
        public enum Property
        {
            FirewallRuleId, SrcPort, DestPort, FirewallGroupId, StatusId, RuleType
        }
        public long FirewallRuleId { get; set; }
        public int RuleType { get; set; }
        public string Description { get; set; }
        public string SRC { get; set; }
        public string DST { get; set; }
        public string SrcPort { get; set; }
        public string DestPort { get; set; }
        #endregion

        #region Public - Method
        public string __TableName { get { return "bizgazewelvivia_firewallrules"; } }

        public SortList GetDefaultSort() { SortList lstSort = new SortList(); lstSort.Add(new Unibase.Data.Sorting.Sort("FirewallRuleId", Unibase.Data.Enums.SortOrder.Ascending)); return lstSort; }

        public override Select GetQuery()
        {
            // SRC and DST come from the src and dst columns. Every name carries the fwr alias that
            // the Select below gives the table.
            string[] selectedColumns = new string[] {
                "fwr.firewallruleid","fwr.firewallgroupid", "fwr.description", "fwr.src" , "fwr.dst" , "fwr.srcport",
                "fwr.destport ",
                "fwr.ruletype","fwr.statusid"
            };

            return new Select("bizgazewelvivia_firewallrules fwr")
                .Columns(selectedColumns);
        }
        #endregion
    }
}
