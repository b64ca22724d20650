/*
 * Maps a cluster record and builds the query that reads clusters together with their server and
 * branch. GetQuery starts from the clusters table, inner-joins servers on clusterid and branches
 * on branchid, then selects the listed columns. __TableName names the table, and GetDefaultSort
 * orders by ClusterId ascending.
 */
using Unibase.Data.Expressions;
using Unibase.Data.Sorting;
using Unibase.Data.Sql;
using Unibase.Platform.Data;

namespace Welvivia.Infos
{
    public class Cluster : BaseInfo, IInfo
    {
        #region Public - Properties
        public enum Property
        {
            ClusterId, BranchId, ServerId
        }
        public long ClusterId { get; set; }
        public long BranchId { get; set; }
        public long ServerId { get; set; }
        public string ClusterName { get; set; }
        public string Url { get; set; }
        public string ApiToken { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public long MachineId { get; set; }
        #endregion

        #region Public - Method
        public string __TableName { get { return "bizgazewelvivia_clusters"; } }

        public SortList GetDefaultSort() { SortList lstSort = new SortList(); lstSort.Add(new Unibase.Data.Sorting.Sort("ClusterId", Unibase.Data.Enums.SortOrder.Ascending)); return lstSort; }

        public override Select GetQuery()
        {
            string[] selectedColumns = new string[] {
                "clu.clusterid","clu.clustername",  "clu.url", "clu.apitoken", "clu.branchid", "clu.username", "clu.password", "s.serverid"
            };

            // Both joins are inner, so a cluster with no server or no matching branch is left out.
            // A cluster with two servers comes back as two rows that differ only in serverid.
            return new Select("bizgazewelvivia_clusters clu")
                .InnerJoin("bizgazewelvivia_servers s", Exp.EqColumns("clu.clusterid", "s.clusterid"))
                .InnerJoin("bizgazecrm_branches b", Exp.EqColumns("clu.branchid", "b.branchid"))
                .Columns(selectedColumns);
        }
        #endregion
    }
}
