using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unibase.Platform.Data;
using Welvivia.Infos;
using Xunit;

namespace Welvivia.Tests
{
    public class CatalogueTests
    {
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
    }
}
