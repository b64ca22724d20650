/*
 * Maps a firewall group record and builds a query that reads the id, name, description and contact
 * id from the firewall groups table alone. The default sort is ascending by FirewallGroupId.
 */
using Unibase.Data.Sorting;
using Unibase.Data.Sql;
using Unibase.Platform.Data;

namespace Welvivia.Infos
{
    public class FirewallGroup : BaseInfo, IInfo
    {
        #region Public - Properties
        public enum Property
        {
            FirewallGroupId, GroupName
        }
        public long FirewallGroupId { get; set; }
        public string GroupName { get; set; }
        public string Description { get; set; }
        public long Contactid { get; set; }

        #endregion

        #region Public - Method
        public string __TableName { get { return "bizgazewelvivia_firewallgroups"; } }

        public SortList GetDefaultSort() { SortList lstSort = new SortList(); lstSort.Add(new Unibase.Data.Sorting.Sort("FirewallGroupId", Unibase.Data.Enums.SortOrder.Ascending)); return lstSort; }

        public override Select GetQuery()
        {
            // Columns are qualified with the fg alias that the Select below assigns to the table,
            // so the two must stay in step.
            string[] selectedColumns = new string[] {
                    "fg.firewallgroupid","fg.groupname", "fg.description" , "fg.contactid"
                };

            return new Select("bizgazewelvivia_firewallgroups fg")
                .Columns(selectedColumns);
        }
        #endregion
    }
}
