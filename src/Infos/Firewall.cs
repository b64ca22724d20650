/*
 * Maps a firewall record and builds a query over the firewalls table alone, with no joins or
 * filters. GetDefaultSort orders the results by firewall id, ascending.
 */
using Unibase.Data.Sorting;
using Unibase.Data.Sql;
using Unibase.Platform.Data;

namespace Welvivia.Infos
{
    public class Firewall : BaseInfo, IInfo
    {
        #region Public - Properties
        /// <summary>
        /// Property lists only FirewallId and GroupName, a subset of the properties declared below.
        /// </summary>
        public enum Property
        {
            FirewallId, GroupName
        }
        public long FirewallId { get; set; }
        public string FirewallName { get; set; }
        public string FirewallIP { get; set; }
        public string FirewallUsername { get; set; }
        public string FirewallPassword { get; set; }
        public string RackPosition { get; set; }
        public string Apitoken { get; set; }
        public int IpStatus { get; set; }
        public int GroupName { get; set; }
        #endregion

        #region Public - Method
        public string __TableName { get { return "bizgazewelvivia_firewalls"; } }

        public SortList GetDefaultSort() { SortList lstSort = new SortList(); lstSort.Add(new Unibase.Data.Sorting.Sort("Firewallid", Unibase.Data.Enums.SortOrder.Ascending)); return lstSort; }

        public override Select GetQuery()
        {
            // Each column is qualified with the f alias that the Select below gives the table.
            // Changing one alias without the other breaks the query.
            string[] selectedColumns = new string[] {
                    "f.firewallid","f.firewallname", "f.firewallip", "f.firewallusername", "f.firewallpassword" , "f.rackposition ",
                    "f.apitoken","f.versionguid", "f.statusid"
                };

            return new Select("bizgazewelvivia_firewalls f")
                .Columns(selectedColumns);
        }
        #endregion
    }
}
