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
    
        private const string Ticket = "{\"ContactId\":9201,\"TicketGroupId\":9201,\"PriorityId\":2,\"Description\":\"Server down\",\"Documents\":\"0\"}";
        private const string Document = "[{\"FileName\":\"log\",\"FileType\":\"txt\",\"FileData\":\"aGVsbG8=\"}]";

        [Fact]
        public async Task SaveTicketSavesTheTicketAndMailsTheAcknowledgement()
        {
            Host.Sql("insert into bizgazecrm_contacts (contactid, contactname) values (9201, 'Tara Nine'); insert into bizgazecrm_contactemails (contactid, emailaddress) values (9201, 'tara9@example.test');" +
                "insert into bizgazesupport_ticketgroups (ticketgroupid, groupname, supportsettingid) values (9201, 'Servers', 77); insert into unibasecmn_tagcategories (tagcategoryid, categoryname) values (9201, 'Support');" +
                "insert into unibasecmn_tags (tagid, tagcategoryid, tagname) values (9201, 9201, 'Portal')");
            var response = (ActionResponse)await Host.Call("saveticket", Ticket.Replace("\"0\"}", Document + "}"));
            Assert.Equal("Ticket created successfully", response.Message);
            var no = (string)Host.Sql("select ticketno from bizgazesupport_tickets where contactid = 9201 and description = 'Server down' and priorityid = 2");
            Assert.StartsWith("TKT-", no);
            Assert.Contains("log.txt", (string)Host.Sql("select documentid from bizgazesupport_tickets where ticketno = @n", ("n", no)));
            var log = System.IO.File.ReadAllText(System.IO.File.ReadAllText("/tmp/welvivia-pg." + System.Environment.GetEnvironmentVariable("WELVIVIA_PGPORT") + ".state").Trim() + "/smtp.log");
            Assert.Contains("Track Your Ticket Number : " + no, log);
            Assert.Contains("tara9@example.test", log);
        }

        [Fact]
        public async Task SaveTicketNeedsTheContactsEmail()
        {
            Host.Sql("insert into bizgazecrm_contacts (contactid, contactname) values (9202, 'No Mail')");
            var response = (ActionResponse)await Host.Call("saveticket", Ticket.Replace("9201,\"Ticket", "9202,\"Ticket"));
            Assert.Equal("No email found", response.Message);
        }
    }
}
