using System.Threading.Tasks;
using Unibase.Data.Expressions;
using Unibase.Platform.Data;
using Welvivia.Infos;
using Xunit;

namespace Welvivia.Tests
{
    public class DataLayerTests
    {
        private class Reader : Unibase.Platform.Managers.BaseManager { }

        [Fact]
        public async Task IPPoolQueryReadsTheInsertedRowsByStatus()
        {
            Host.Sql("delete from bizgazewelvivia_ippool where branchid = 9101");
            Host.Sql("insert into bizgazewelvivia_ippool (privateip, ipstatus, branchid) values ('10.9.0.1', 5, 9101), ('10.9.0.2', 6, 9101)");
            var request = new SelectRequest();
            request.Filter(Exp.Eq(IPPool.Property.IpStatus.ToString(), 5) & Exp.Eq(IPPool.Property.BranchId.ToString(), 9101));
            var pools = await new Reader().GetListAsync<IPPool>(request);
            var pool = Assert.Single(pools.Result);
            Assert.Equal("10.9.0.1", pool.PrivateIp);
        }
    }
}
