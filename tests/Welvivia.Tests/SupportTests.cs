using System.Threading.Tasks;
using Unibase.Platform.Data;
using Xunit;

namespace Welvivia.Tests
{
    public class SupportTests
    {
        private const string Billing = "{\"OrganizationType\":1,\"OrganizationId\":9101,\"ContactId\":9102,\"ContactName\":\"Ravi Nine\",\"OrganizationName\":\"Acme Nine\",\"CityId\":7," +
            "\"PhoneNumber\":\"9876543210\",\"ZipCode\":\"500001\",\"AddressLine1\":\"1 Main Road\",\"CurrencyId\":1,\"BillingInfoExists\":false,\"LobId\":0}";

        [Fact]
        public async Task SaveBillingInfoWritesTheOrganisationsProfile()
        {
            Host.Sql("insert into bizgazecrm_organizations (organizationid) values (9101); insert into bizgazecrm_contacts (contactid, contactname) values (9101, 'Acme'), (9102, 'Ravi'), (9103, 'Hire Server Employee');" +
                "insert into unibasecmn_users (userid, username) values (9101, 'acme'), (9102, 'ravi'); insert into bizgazecrm_contactnumbers (contactid, phonenumber) values (9101, '1');" +
                "insert into unibasecmn_taggroups (taggroupid, groupname) values (9101, 'HireServer'); insert into unibasecmn_tagcategories (tagcategoryid, categoryname) values (9101, 'Organizations');" +
                "insert into unibasecmn_tags (tagid, taggroupid, tagcategoryid) values (9101, 9101, 9101); insert into bizgazecmn_lobs (lobid, taggroupid) values (9101, 9101)");
            var response = (ActionResponse)await Host.Call("savebillinginfo", Billing);
            Assert.Equal(ResponseStatus.Success, response.Status);
            Assert.Equal("1 Main Road", Host.Sql("select a.addressline1 from bizgazecrm_contacts c join bizgazecrm_contactaddress a on a.contactaddressid = c.defaultaddressid where c.contactid = 9101"));
            Assert.Equal("Acme Nine|Ravi Nine|9876543210", Host.Sql("select c.contactname || '|' || u.username || '|' || n.phonenumber from bizgazecrm_contacts c, unibasecmn_users u, bizgazecrm_contactnumbers n where c.contactid = 9101 and u.userid = 9102 and n.contactid = 9101"));
            Assert.Equal(1L, Host.Sql("select currencyid from bizgazewelvivia_usercurrencies where userid = 9101"));
            Assert.Equal(9103L, Host.Sql("select employeeid from bizgazecrm_managers where lobid = 9101"));
            Assert.Equal(1L, Host.Sql("select count(*) from unibase_followers where followid = 9101"));
        }

        [Fact]
        public async Task SaveBillingInfoNeedsACurrency()
        {
            var response = (ActionResponse)await Host.Call("savebillinginfo", Billing.Replace("\"CurrencyId\":1", "\"CurrencyId\":0"));
            Assert.Equal("Currency Id shouldn't be zero", response.Message);
        }
    }
}
