/*
 * Integration tests of saving billing info, saving tickets with their acknowledgement mail, and
 * the support pre and post action providers, reached through the form engine or called directly.
 * They also cover field-service tickets and the ticket-request form pre-fill. Each test inserts
 * its own fixtures with plain SQL through Host.Sql, in separate id ranges (91xx, 92xx, 93xx, 94xx,
 * 95xx, 96xx, 97xx), so the ids must stay distinct across tests. RequestForm and Action run the
 * post provider for a contact that Requester creates, Linking runs the pre provider's contact
 * linking on a new ticket and user, and Prefill asks the pre provider to fill the request form.
 * Several tests read the help setting with the lowest helpsettingid, which all tests share, so the
 * order in which rows are added matters.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unibase.Platform.Forms.Infos;
using Unibase.Platform.Forms.Providers;
using Unibase.Platform.Host;
using Welvivia.Providers.ActionProviders;
using Unibase.Platform.Data;
using Xunit;

namespace Welvivia.Tests
{
    public class SupportTests
    {
        /// <summary>
        /// Billing form of organisation 9101 with existing contact 9102, currency 1, no lob and
        /// BillingInfoExists false. Each id appears only once, so later Replace calls retarget the
        /// organisation or contact without touching other fields.
        /// </summary>
        private const string Billing = "{\"OrganizationType\":1,\"OrganizationId\":9101,\"ContactId\":9102,\"ContactName\":\"Ravi Nine\",\"OrganizationName\":\"Acme Nine\",\"CityId\":7," +
            "\"PhoneNumber\":\"9876543210\",\"ZipCode\":\"500001\",\"AddressLine1\":\"1 Main Road\",\"CurrencyId\":1,\"BillingInfoExists\":false,\"LobId\":0}";

        [Fact]
        public async Task SaveBillingInfoWritesTheOrganisationsProfile()
        {
            // Sets up organisation 9101 and its contact, plus contact and user 9102 to be renamed
            // and a phone row to be overwritten. Contact 9103 is the hire-server employee the save
            // is expected to make the lob's manager, and the HireServer tag group ties lob 9101 to
            // an Organizations tag.
            Host.Sql("insert into bizgazecrm_organizations (organizationid) values (9101); insert into bizgazecrm_contacts (contactid, contactname) values (9101, 'Acme'), (9102, 'Ravi'), (9103, 'Hire Server Employee');" +
                "insert into unibasecmn_users (userid, username) values (9101, 'acme'), (9102, 'ravi'); insert into bizgazecrm_contactnumbers (contactid, phonenumber) values (9101, '1');" +
                "insert into unibasecmn_taggroups (taggroupid, groupname) values (9101, 'HireServer'); insert into unibasecmn_tagcategories (tagcategoryid, categoryname) values (9101, 'Organizations');" +
                "insert into unibasecmn_tags (tagid, taggroupid, tagcategoryid) values (9101, 9101, 9101); insert into bizgazecmn_lobs (lobid, taggroupid) values (9101, 9101)");
            var response = (ActionResponse)await Host.Call("savebillinginfo", Billing);
            Assert.Equal(ResponseStatus.Success, response.Status);
            // The address entered becomes the default address of the organisation's contact.
            Assert.Equal("1 Main Road", Host.Sql("select a.addressline1 from bizgazecrm_contacts c join bizgazecrm_contactaddress a on a.contactaddressid = c.defaultaddressid where c.contactid = 9101"));
            // The organisation contact is renamed to OrganizationName, user 9102's username is set
            // to ContactName, and the organisation's number is replaced by PhoneNumber.
            Assert.Equal("Acme Nine|Ravi Nine|9876543210", Host.Sql("select c.contactname || '|' || u.username || '|' || n.phonenumber from bizgazecrm_contacts c, unibasecmn_users u, bizgazecrm_contactnumbers n where c.contactid = 9101 and u.userid = 9102 and n.contactid = 9101"));
            Assert.Equal(1L, Host.Sql("select currencyid from bizgazewelvivia_usercurrencies where userid = 9101"));
            // Lob 9101 gets a manager row whose employee is contact 9103.
            Assert.Equal(9103L, Host.Sql("select employeeid from bizgazecrm_managers where lobid = 9101"));
            // Exactly one follower row is expected for the organisation.
            Assert.Equal(1L, Host.Sql("select count(*) from unibase_followers where followid = 9101"));
        }

        [Fact]
        public async Task SaveBillingInfoCreatesTheNewContactsRows()
        {
            Host.Sql("insert into bizgazecrm_organizations (organizationid) values (9104); insert into bizgazecrm_contacts (contactid, contactname) values (9104, 'Org'), (9105, 'Hire Server Employee');" +
                "insert into unibase_apps (installedappid, uniquename) values (9104, 'Bizgaze_Platform_Crm_Customers_App_Customers'), (9105, 'Bizgaze_Platform_CRM_PhoneBook_App_PhoneBook');" +
                "insert into unibase_series (seriesid, prefix) values (9104, 'C91-'); insert into bizgazecrm_contactseriessettings (contactseriesid, appinstalledappid) values (9104, 9104);" +
                "insert into unibase_stagestatus (stagestatusid, refstatusid, stagestatusname) values (9104, 1, 'New'); insert into unibase_stages (stageid, stagestatusid, installedappid) values (9104, 9104, 9104), (9105, 9104, 9105)");
            // Organisation 9104, ContactId 0 so that a new contact and user are created, and LobId
            // 9104.
            var response = (ActionResponse)await Host.Call("savebillinginfo", Billing.Replace("9101", "9104").Replace("9102", "0").Replace("\"LobId\":0", "\"LobId\":9104"));
            Assert.Equal(ResponseStatus.Success, response.Status);
            // The new user is named after ContactName and gets cin C91-1, the Customers app's
            // series prefix C91- followed by 1, with default tenant 1.
            var user = (long)Host.Sql("select userid from unibasecmn_users where username = 'Ravi Nine' and cin = 'C91-1' and defaulttenantid = 1");
            // The contact shares its id with the new user, is tied to organisation 9104 through
            // bizgazecrm_orgcontacts, and is that organisation's default org contact.
            Assert.Equal(user, Host.Sql("select c.contactid from bizgazecrm_contacts c join bizgazecrm_orgcontacts o on o.orgcontactid = c.contactid and o.orgid = 9104 " +
                "join bizgazecrm_organizations g on g.defaultorgcontactid = o.orgcontactid where c.userid = c.contactid and c.cin = 'C91-1'"));
            // The organisation's contact gets the address entered and currency 1.
            Assert.Equal("1 Main Road|1", Host.Sql("select a.addressline1 || '|' || u.currencyid from bizgazecrm_contacts c join bizgazecrm_contactaddress a on a.contactaddressid = c.defaultaddressid " +
                "join bizgazewelvivia_usercurrencies u on u.userid = c.contactid where c.contactid = 9104"));
        }

        [Fact]
        public async Task SaveBillingInfoNeedsACurrency()
        {
            // Only CurrencyId is set to 0.
            var response = (ActionResponse)await Host.Call("savebillinginfo", Billing.Replace("\"CurrencyId\":1", "\"CurrencyId\":0"));
            Assert.Equal("Currency Id shouldn't be zero", response.Message);
        }
    
        /// <summary>
        /// Ticket of contact 9201 in group 9201. Documents holds the string "0", which tests
        /// replace to attach files or remove to send none.
        /// </summary>
        private const string Ticket = "{\"ContactId\":9201,\"TicketGroupId\":9201,\"PriorityId\":2,\"Description\":\"Server down\",\"Documents\":\"0\"}";
        /// <summary>
        /// One document entry with a name, a type and base64 content.
        /// </summary>
        private const string Document = "[{\"FileName\":\"log\",\"FileType\":\"txt\",\"FileData\":\"aGVsbG8=\"}]";

        [Fact]
        public async Task SaveTicketSavesTheTicketAndMailsTheAcknowledgement()
        {
            Host.Sql("insert into bizgazecrm_contacts (contactid, contactname) values (9201, 'Tara Nine'); insert into bizgazecrm_contactemails (contactid, emailaddress) values (9201, 'tara9@example.test');" +
                "insert into bizgazesupport_ticketgroups (ticketgroupid, groupname, supportsettingid) values (9201, 'Servers', 77); insert into unibasecmn_tagcategories (tagcategoryid, categoryname) values (9201, 'Support');" +
                "insert into unibasecmn_tags (tagid, tagcategoryid, tagname) values (9201, 9201, 'Portal')");
            // Replaces the quoted "0" and the closing brace with the document array, so Documents
            // becomes a JSON array.
            var response = (ActionResponse)await Host.Call("saveticket", Ticket.Replace("\"0\"}", Document + "}"));
            Assert.Equal("Ticket created successfully", response.Message);
            var no = (string)Host.Sql("select ticketno from bizgazesupport_tickets where contactid = 9201 and description = 'Server down' and priorityid = 2");
            Assert.StartsWith("TKT-", no);
            // The document id holds FileName and FileType joined by a dot.
            Assert.Contains("log.txt", (string)Host.Sql("select documentid from bizgazesupport_tickets where ticketno = @n", ("n", no)));
            // The file named after WELVIVIA_PGPORT holds a directory path. The smtp.log there
            // collects sent mails, and it must show the new ticket number and the contact's
            // address.
            var log = System.IO.File.ReadAllText(System.IO.File.ReadAllText("/tmp/welvivia-pg." + System.Environment.GetEnvironmentVariable("WELVIVIA_PGPORT") + ".state").Trim() + "/smtp.log");
            Assert.Contains("Track Your Ticket Number : " + no, log);
            Assert.Contains("tara9@example.test", log);
        }

        [Fact]
        public async Task SaveTicketTakesATicketWithoutDocuments()
        {
            Host.Sql("insert into bizgazecrm_contacts (contactid, contactname) values (9203, 'Tom Nine'); insert into bizgazecrm_contactemails (contactid, emailaddress) values (9203, 'tom9@example.test');" +
                "insert into bizgazesupport_ticketgroups (ticketgroupid, groupname) values (9203, 'Disks'); insert into unibasecmn_tagcategories (tagcategoryid, categoryname) values (9203, 'Support');" +
                "insert into unibasecmn_tags (tagid, tagcategoryid, tagname) values (9203, 9203, 'Portal')");
            // Both ids become 9203, and the Documents key is removed altogether.
            var response = (ActionResponse)await Host.Call("saveticket", Ticket.Replace("9201", "9203").Replace(",\"Documents\":\"0\"", ""));
            Assert.Equal("Ticket created successfully", response.Message);
        }

        [Fact]
        public async Task SaveTicketNeedsAnExistingTicketGroup()
        {
            Host.Sql("insert into bizgazecrm_contacts (contactid, contactname) values (9204, 'Ida'); insert into bizgazecrm_contactemails (contactid, emailaddress) values (9204, 'ida9@example.test')");
            // Replacing 9201 changes ContactId and TicketGroupId alike; contact 9204 has an email,
            // but group 9204 doesn't exist.
            var response = (ActionResponse)await Host.Call("saveticket", Ticket.Replace("9201", "9204"));
            Assert.Equal("Ticket group doesn't exist", response.Message);
        }

        [Fact]
        public async Task SaveTicketNeedsTheContactsEmail()
        {
            Host.Sql("insert into bizgazecrm_contacts (contactid, contactname) values (9202, 'No Mail')");
            // The longer pattern replaces only ContactId and leaves TicketGroupId at 9201; contact
            // 9202 has no email row.
            var response = (ActionResponse)await Host.Call("saveticket", Ticket.Replace("9201,\"Ticket", "9202,\"Ticket"));
            Assert.Equal("No email found", response.Message);
        }
    
        /// <summary>
        /// Round-trips the anonymous values through JSON into a string-keyed dictionary, so their
        /// property names become the column names of a row of the given table.
        /// </summary>
        private static DocParameter Doc(string table, object values) => new DocParameter { DocType = table, Parameters = new RowValues(JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(values))) };

        /// <summary>Contact <paramref name="id"/> of a ticket-request form, with its ticket, user, organisation (id + 1) and the help setting that places a new contact.</summary>
        private static void Requester(long id) => Host.Sql($"insert into bizgazesupport_tickets (ticketid) values ({id}) on conflict do nothing; insert into bizgazecrm_contacts (contactid, contactname) values ({id}, 'Lin');" +
            $"insert into unibasecmn_users (userid) values ({id}); insert into bizgazecrm_organizations (organizationid) values ({id + 1}); insert into bizgazesupport_helpsettings (branchid, roleid) values ({id}, {id})");

        /// <summary>Saves the ticket-request form (ticket <paramref name="id"/> with its contact, e-mail, number and organisation, and the given ticket fields) through the form engine.</summary>
        private static Task<ActionResponse> RequestForm(long id, string phone, object fields = null)
        {
            // issueids is a pipe-ended list naming issue id, and supportmap is a one-point
            // location list. navigationtag sets both TagId and TicketGroupId to id, and each
            // table-named object carries the values of that table's row.
            var body = JObject.FromObject(new
            {
                ticketid = id, installedappid = 901, createdby = 1, con_installedappid = 0, contact_type = 0, unibaseid = "", issueids = id + "|",
                supportmap = "[{\"Latitude\":\"17.4\",\"Longitude\":\"78.5\"}]", navigationtag = "[{\"TagId\":" + id + ",\"TicketGroupId\":" + id + "}]",
                bizgazecrm_contacts = new { contactid = id }, bizgazecrm_contactemails = new { emailaddress = "lin9@example.test" },
                bizgazecrm_contactnumbers = new { phonenumber = phone }, bizgazecrm_organizations = new { organizationid = id + 1 }
            });
            // JObject.Merge copies fields over these defaults and merges nested objects, so a
            // caller can override contactid inside bizgazecrm_contacts or add new keys; null
            // fields change nothing.
            body.Merge(JObject.FromObject(fields ?? new { }));
            // Saves the form by its unique name and returns the engine's response.
            return PluginHost.FormAsync("Bizgaze_Extension_Support_Support_App_Support_RequestForm", body.ToString());
        }

        [Fact]
        public async Task PostProviderLinksTheTicketsContact()
        {
            Requester(9301);
            // Issue 9301, and group 9301 on app 901 with tag and lob 9301.
            Host.Sql("insert into bizgazesupport_issues (issueid, issuename) values (9301, 'No boot'); insert into bizgazesupport_ticketgroups (ticketgroupid, groupname, appid, tagid, lobid) values (9301, 'Field', 901, 9301, 9301)");
            Host.Sql(OtherUserRole);
            var response = await RequestForm(9301, "9876543210");
            Assert.Equal(ResponseStatus.Success, response.Status);
            // The ticket is expected to hold contact 9301, group 9301 and latitude 17.4 from
            // supportmap, plus one ticket issue for issue 9301 from issueids.
            Assert.Equal("9301|9301|17.4|1", (string)Host.Sql("select contactid || '|' || ticketgroupid || '|' || latitude || '|' || (select count(*) from bizgazesupport_ticketissues i where i.ticketid = t.ticketid and issueid = 9301) from bizgazesupport_tickets t where ticketid = 9301"));
            // The contact takes installedappid 901 from the form, its default branch from the
            // first help setting, and a cin starting with TKT-.
            Assert.StartsWith("901|true|TKT-", (string)Host.Sql("select installedappid || '|' || (defaultbranchid = (select branchid from bizgazesupport_helpsettings order by helpsettingid limit 1)) || '|' || cin from bizgazecrm_contacts where contactid = 9301"));
            // User 9301 takes the form's number and email.
            Assert.Equal("9876543210|lin9@example.test", Host.Sql("select phonenumber || '|' || emailaddress from unibasecmn_users where userid = 9301"));
            // The user branch, tag item and organisation 9301 rows add up to 3.
            Assert.Equal(3L, Host.Sql("select (select count(*) from bizgazecrm_userbranches where userid = 9301) + (select count(*) from unibasecmn_tagitems where refid = 9301) + (select count(*) from bizgazecrm_organizations where organizationid = 9301)"));
            // User 5's row still shows app 0, while contact 9301 has its own row of that role with
            // app 901.
            Assert.Equal("5:0|901", Host.Sql(UserRoles, ("c", 9301L)));
        }

        /// <summary>A user role row of another user whose key is the help setting's role id; <see cref="UserRoles"/> reads it and the contact's row of that role.</summary>
        private const string OtherUserRole = "insert into unibasepermissions_userroles (userroleid, userid) select roleid, 5 from bizgazesupport_helpsettings order by helpsettingid limit 1 on conflict do nothing";
        /// <summary>
        /// The result has the form userid:installedappid|contact's app, for example 5:0|901.
        /// </summary>
        private const string UserRoles = "select u.userid || ':' || u.installedappid || '|' || (select r.installedappid from unibasepermissions_userroles r where r.userid = @c and r.roleid = h.roleid) " +
            "from unibasepermissions_userroles u join (select roleid from bizgazesupport_helpsettings order by helpsettingid limit 1) h on u.userroleid = h.roleid";

        [Fact]
        public async Task PostProviderTakesAServiceWithoutTicketGroup()
        {
            // Group 9307 is named in navigationtag but never inserted.
            Requester(9307);
            var response = await RequestForm(9307, "9876543210");
            Assert.Equal(ResponseStatus.Success, response.Status);
        }

        [Fact]
        public async Task PostProviderKeepsAnExistingUsersCin()
        {
            Requester(9309);
            Host.Sql("update unibasecmn_users set cin = 'K9' where userid = 9309");
            // con_installedappid 901 marks a contact that already has an app; its user's cin K9
            // must stay.
            await RequestForm(9309, "9876543210", new { con_installedappid = 901 });
            Assert.Equal("K9", Host.Sql("select cin from unibasecmn_users where userid = 9309"));
        }

        /// <summary>Runs the provider's action for ticket <paramref name="id"/> of a <see cref="Requester"/>, with the ticket group and the form's installed app.</summary>
        private static async Task<ActionResponse<FormActionResponse>> Action(long id, long groupId, long appId = 0)
        {
            // The same request values as RequestForm, but without issueids, with the contact's app
            // given and with navigationtag pointing at groupId.
            var values = new { ticketid = id, installedappid = 901, createdby = 1, con_installedappid = appId, contact_type = 0, unibaseid = "", supportmap = "[{\"Latitude\":\"17.4\",\"Longitude\":\"78.5\"}]",
                navigationtag = "[{\"TagId\":" + id + ",\"TicketGroupId\":" + groupId + "}]" };
            // Calls ExecuteActionAsync of SupportPostActionProvider with the values as
            // Entity.RequestObj and five doc parameters. The email and number rows carry id 0 as
            // new rows, and the tickets doc reuses the same values.
            return (ActionResponse<FormActionResponse>)await PluginHost.ProviderAsync("SupportPostActionProvider", "ExecuteActionAsync", JsonConvert.SerializeObject(new { Entity = new { RequestObj = values },
                DocParametersList = new[] { Doc("bizgazecrm_contacts", new { contactid = id }), Doc("bizgazecrm_contactemails", new { contactemailid = 0, emailaddress = "lin9@example.test" }),
                Doc("bizgazecrm_contactnumbers", new { contactnumberid = 0, phonenumber = "9876543210" }), Doc("bizgazecrm_organizations", new { organizationid = id + 1 }), Doc("bizgazesupport_tickets", values) } }));
        }

        [Fact]
        public async Task ActionUpdatesTheContactsOwnUserRole()
        {
            Requester(9311);
            Host.Sql("insert into bizgazesupport_ticketgroups (ticketgroupid, groupname, appid) values (9311, 'Act desk', 901);" + OtherUserRole);
            Assert.Equal(ResponseStatus.Success, (await Action(9311, 9311)).Status);
            // User 5's role row still shows app 0, and the contact's own row shows app 901.
            Assert.Equal("5:0|901", Host.Sql(UserRoles, ("c", 9311L)));
        }

        [Fact]
        public async Task ActionTakesAServiceWithoutTicketGroup()
        {
            Requester(9313);
            // Group 9399 is never inserted.
            Assert.Equal(ResponseStatus.Success, (await Action(9313, 9399)).Status);
        }

        [Fact]
        public async Task ActionKeepsAnExistingUsersCin()
        {
            Requester(9315);
            Host.Sql("update unibasecmn_users set cin = 'K9' where userid = 9315");
            // The contact's app is 901 and the group is missing; the existing cin K9 must stay.
            await Action(9315, 9399, 901);
            Assert.Equal("K9", Host.Sql("select cin from unibasecmn_users where userid = 9315"));
        }

        [Fact]
        public async Task RequestFormGivesANewContactItsEmailAndNumber()
        {
            Requester(9305);
            Host.Sql("insert into bizgazesupport_ticketgroups (ticketgroupid, groupname, appid) values (9305, 'Neo desk', 901)");
            // contactid 0 together with a name asks for a new contact named Neo instead of 9305.
            var response = await RequestForm(9305, "9876543210", new { bizgazecrm_contacts = new { contactid = 0, contactname = "Neo" } });
            Assert.Equal(ResponseStatus.Success, response.Status);
            // The new contact gets the form's email and number.
            Assert.Equal("lin9@example.test|9876543210", Host.Sql("select e.emailaddress || '|' || n.phonenumber from bizgazecrm_contacts c join bizgazecrm_contactemails e on e.contactid = c.contactid " +
                "join bizgazecrm_contactnumbers n on n.contactid = c.contactid where c.contactname = 'Neo'"));
        }

        [Fact]
        public async Task PostProviderNeedsATenDigitPhoneNumber()
        {
            // Only the ticket row exists; the five-digit number is refused, and the expected
            // message keeps its trailing space.
            Host.Sql("insert into bizgazesupport_tickets (ticketid) values (9301) on conflict do nothing");
            var response = await RequestForm(9301, "98765");
            Assert.Equal("Phone Number should contain 10 digits ", response.Message);
        }

        [Fact]
        public async Task PreProviderRoutesTheTicket()
        {
            Requester(9401);
            // Group 9401 is a user queue under bot queue 9403. Issue 9401 has impact 5 and a
            // diagnostics message, and knowledge article 77 maps to it.
            Host.Sql("insert into bizgazesupport_ticketgroups (ticketgroupid, groupname, queuetype, parentgroupid) values (9401, 'Desk', 'queueUser', 9403), (9403, 'BOT: Issue Queue', 'queue', null);" +
                "insert into bizgazesupport_issues (issueid, issuename, ticketimpactid, diagnosticsmessage) values (9401, 'Power', 5, 'Check power'); insert into bizgazesupport_knowledgemappings (issueid, articleid) values (9401, 77)");
            // email names contact 9401 and emailaddress a new address for it, next to impact 5,
            // type 3, category 4 and queue 9401.
            var response = await RequestForm(9401, "9876543210", new { ticketImpact = 5, ticketType = 3, ticketCategory = 4, email = 9401, queue = 9401, emailaddress = "new9@example.test" });
            Assert.Equal(ResponseStatus.Success, response.Status);
            // Expected: issue 9401 on the ticket, article 77 linked to it, and one email row with
            // the new address for contact 9401.
            Assert.Equal("9401|77|1", Host.Sql("select i.issueid || '|' || a.articleid || '|' || (select count(*) from bizgazecrm_contactemails e where e.contactid = 9401 and e.emailaddress = 'new9@example.test') " +
                "from bizgazesupport_ticketissues i, bizgazesupport_ticketarticles a where i.ticketid = 9401 and a.ticketid = 9401"));
        }

        [Fact]
        public async Task PreProviderRoutesAStaffedCategoryGroupByImpactAlone()
        {
            Requester(9405);
            // Group 9405 has a user and is the category group for type 93 and category 94. Issue
            // 9406 has impact 95 but isn't in issueids, which names 9405.
            Host.Sql("insert into bizgazesupport_ticketgroups (ticketgroupid, groupname) values (9405, 'Hardware'); insert into bizgazesupport_ticketgroupusers (ticketgroupid, userid) values (9405, 1);" +
                "insert into bizgazesupport_categorygroups (type, category, groupid) values (93, 94, 9405); insert into bizgazesupport_issues (issueid, issuename, ticketimpactid) values (9406, 'Fan', 95)");
            var response = await RequestForm(9405, "9876543210", new { ticketImpact = 95, ticketType = 93, ticketCategory = 94, queue = 9405 });
            Assert.Equal(ResponseStatus.Success, response.Status);
            // Issue 9406 is linked through its impact alone.
            Assert.Equal(1L, Host.Sql("select count(*) from bizgazesupport_ticketissues where ticketid = 9405 and issueid = 9406"));
        }

        [Fact]
        public async Task PreProviderFailsForAnUnknownContact()
        {
            Host.Sql("insert into bizgazesupport_tickets (ticketid) values (9404) on conflict do nothing");
            // email names contact 9499, which doesn't exist, so the save returns an Error.
            var response = await RequestForm(9404, "9876543210", new { email = 9499 });
            Assert.Equal(ResponseStatus.Error, response.Status);
            Assert.Equal("Contact 9499 doesn't exist", response.Message);
        }

        /// <summary>Runs the pre provider's contact linking (<paramref name="method"/>) of a new ticket, contact and user <paramref name="id"/> (serial
        /// number C-id) of group <paramref name="id"/>, for a contact of app <paramref name="appId"/> (0: none yet), without a contact-number row when
        /// <paramref name="phone"/> is null.</summary>
        private static async Task<ActionResponse<FormActionResponse>> Linking(string method, long id, long appId, long contactType, string phone = "9876543210")
        {
            // Plain inserts, so each id can be used only once: a ticket, a contact, a user with
            // cin C-id, and organisation id + 1.
            Host.Sql($"insert into bizgazesupport_tickets (ticketid) values ({id}); insert into bizgazecrm_contacts (contactid, contactname) values ({id}, 'Lin');" +
                $"insert into unibasecmn_users (userid, cin) values ({id}, 'C-{id}'); insert into bizgazecrm_organizations (organizationid) values ({id + 1})");
            // Request values with the contact's app and type, a location, and a navigation tag of
            // group id with TagId 0.
            var values = new { RequestObj = new { con_installedappid = appId, contact_type = contactType, unibaseid = "", supportmap = "[{\"Latitude\":\"1\",\"Longitude\":\"2\"}]",
                navigationtag = "[{\"TagId\":0,\"TicketGroupId\":" + id + "}]" } };
            // Doc parameters for the contact, a new email row (id 0), the organisation and the
            // ticket.
            var docs = new List<object> { new { DocType = "bizgazecrm_contacts", Parameters = new { contactid = id } }, new { DocType = "bizgazecrm_contactemails", Parameters = new { contactemailid = 0, emailaddress = "l@example.test" } },
                new { DocType = "bizgazecrm_organizations", Parameters = new { organizationid = id + 1 } }, new { DocType = "bizgazesupport_tickets", Parameters = new { ticketid = id, installedappid = 901, createdby = 1 } } };
            // Without a phone, no contact-number doc is sent at all.
            if (phone != null)
                docs.Add(new { DocType = "bizgazecrm_contactnumbers", Parameters = new { contactnumberid = 0, phonenumber = phone } });
            // The same values go under both RequestObject and obj.
            var body = JsonConvert.SerializeObject(new { RequestObject = values, obj = values, DocParametersList = docs });
            // Runs the named method of SupportPreActionProvider and casts its response.
            return (ActionResponse<FormActionResponse>)await PluginHost.ProviderAsync("SupportPreActionProvider", method, body);
        }

        [Fact]
        public async Task PreProviderLinksAContactWithoutNumber()
        {
            // A contact of app 901 and type 1 with no contact-number doc.
            Assert.Equal(ResponseStatus.Success, (await Linking("Execute", 9701, 901, 1, null)).Status);
        }

        [Theory]
        [InlineData("Execute", 9711)]
        [InlineData("OnAfterSave", 9713)]
        public async Task PreProviderGivesTheNewUserRoleTheGroupsApp(string method, long id)
        {
            // A help setting after those of the other tests, which place their contacts by the first.
            Host.Sql($"insert into bizgazesupport_helpsettings (helpsettingid, branchid, roleid) values ({id}, {id}, {id}); insert into bizgazesupport_ticketgroups (ticketgroupid, groupname, appid) values ({id}, 'Role desk', 901)");
            // The role of the first help setting, whether it comes from another test's Requester
            // or from the row just inserted.
            var role = (long)Host.Sql("select roleid from bizgazesupport_helpsettings order by helpsettingid limit 1");
            // Another user, 9799, already holds the row whose userroleid is that role id.
            Host.Sql($"insert into unibasepermissions_userroles (userroleid, userid, roleid) values ({role}, 9799, 7) on conflict do nothing");
            // appId 0 and type 0 describe a contact with no app yet.
            Assert.Equal(ResponseStatus.Success, (await Linking(method, id, 0, 0)).Status);
            // The new user holds exactly one role row: the first help setting's role with app 901
            // from group id.
            Assert.Equal(role + ":901", Host.Sql($"select string_agg(roleid || ':' || installedappid, ',') from unibasepermissions_userroles where userid = {id}"));
        }

        [Theory]
        [InlineData("Execute", 9721)]
        [InlineData("OnAfterSave", 9723)]
        public async Task PreProviderKeepsTheSerialNumberOfAContactWithAnApp(string method, long id)
        {
            // A contact of app 901; its user's serial number C-id must stay.
            Assert.Equal(ResponseStatus.Success, (await Linking(method, id, 901, 1)).Status);
            Assert.Equal($"C-{id}", Host.Sql($"select cin from unibasecmn_users where userid = {id}"));
        }
    
        private static Task<ActionResponse<FormActionResponse>> FieldService(long userId, long groupId)
        {
            // The host identity is given the user id under test, and the ticket's contact is
            // looked up from that user.
            var identity = PluginHost.Identity();
            identity.UserId = userId;
            // ScreenIssue is an issue answer, brand_tag and colourtag are tags, and Notes is left
            // empty.
            var form = JsonConvert.DeserializeObject<ExpandoObject>("{\"ScreenIssue\":\"Cracked\",\"brand_tag\":\"Acme\",\"colourtag\":\"Red\",\"Notes\":\"\"}");
            // Calls ExecuteAsync directly with a single tickets doc of issue 20 in groupId for
            // ticket 9501.
            return new SupportPostActionProvider().ExecuteAsync(new ActionRequest { Identity = identity }, 9501, form,
                new List<DocParameter> { Doc("bizgazesupport_tickets", new { TicketIssueId = 20, TicketGroupId = groupId, TicketId = 9501 }) }, 9501);
        }

        [Fact]
        public async Task FieldServiceStoresTheTicketsIssuesAndTags()
        {
            // Ticket 9501, group Field Service, contact 9501 (kept if already present), a
            // FieldService9 app and a System role.
            Host.Sql("insert into bizgazesupport_tickets (ticketid) values (9501); insert into bizgazesupport_ticketgroups (ticketgroupid, groupname) values (9501, 'Field Service');" +
                "insert into bizgazecrm_contacts (contactid, contactname) values (9501, 'Uma') on conflict do nothing; insert into unibase_apps (installedappid, appkeyid, uniquename, apptitle) values (9501, 1, 'FieldService9', 'OnPremise Field');" +
                "insert into unibasepermissions_roles (roleid, rolename) values (9501, 'System')");
            var response = await FieldService(9501, 9501);
            Assert.Equal(ResponseStatus.Success, response.Status);
            // Expected: ticket 9501 of contact 9501 in group 9501, an issue row
            // ScreenIssue:Cracked under support setting 9501, and a tag row named brand, with the
            // _tag suffix dropped, valued Acme.
            Assert.Equal("9501|9501|ScreenIssue:Cracked|brand:Acme", Host.Sql("select t.contactid || '|' || t.ticketgroupid || '|' || i.parentname || ':' || i.subname || '|' || g.groupname || ':' || g.tagvalue " +
                "from bizgazesupport_tickets t join bizgazesupport_ticketissues i on i.ticketid = t.ticketid join bizgazesupport_tickettags g on g.ticketid = t.ticketid where t.ticketid = 9501 and i.supportsettingid = 9501 and g.groupname = 'brand'"));
            // colourtag has no _tag suffix, so it keeps its full name.
            Assert.Equal("Red", Host.Sql("select tagvalue from bizgazesupport_tickettags where ticketid = 9501 and groupname = 'colourtag'"));
        }

        [Fact]
        public async Task FieldServiceNeedsTheUsersContact()
        {
            Host.Sql("insert into bizgazesupport_ticketgroups (ticketgroupid, groupname) values (9502, 'Field Two')");
            // User 9599 has no contact.
            var response = await FieldService(9599, 9502);
            Assert.Equal("Invalid User, Please Login and Update Complete Details to Submit", response.Message);
        }
    
        /// <summary>Runs the ticket-request pre-fill from the host for the user, the current app and the session's app.</summary>
        private static async Task<Dictionary<string, FormField>> Prefill(long userId, object app, long sessionApp = 0)
        {
            // The eight fields the pre-fill works on, each sent as disabled.
            var fields = new[] { "RequestForId", "TicketGroup", "TicketPoint", "Name", "Description", "Workflow", "TicketStateId", "Tags" }.ToDictionary(n => n, n => new { Disabled = true });
            // The body carries the form fields, the current app object, and the session's user and
            // app.
            var body = JsonConvert.SerializeObject(new { Form = new { Data = new { Fields = fields } }, CurrentApp = app, Session = new { UserId = userId, AppId = sessionApp } });
            return ((ActionResponse<FormActionResponse>)await PluginHost.ProviderAsync("SupportPreActionProvider", "ExecuteActionAsync", body)).Result.Form.Data.Fields;
        }

        /// <summary>
        /// Asserts that the field has one option holding exactly one child issue and returns that
        /// child's name.
        /// </summary>
        private static string Child(FormField point) => Assert.Single((List<Bizgaze.Support.Infos.TicketIssue>)Assert.Single(point.Options).Extended["children"]).Name;

        [Fact]
        public async Task TicketRequestFormIsPrefilled()
        {
            // Stage 9601 is a workflow of app 901, the host identity's AppId (appsettings.json).
            Host.Sql("insert into bizgazecrm_contacts (contactid, contactname, userid) values (9601, 'Vik', 9601), (9602, 'Vik Org', 0), (9605, 'Ada Org', 0);" +
                "insert into bizgazecrm_contactparents (contactid, parentid, userid) values (9602, 9601, 9601), (9605, 9699, 9604);" +
                "insert into bizgazesupport_ticketgroups (ticketgroupid, groupname, code) values (9601, 'A9 Desk', '96'); insert into bizgazesupport_ticketgroups (groupname) select 'Z96 ' || n from generate_series(1, 11) n;" +
                "insert into bizgazesupport_issues (issueid, issuename, code, groupcode, parentid, appid) values (9601, 'Hardware', 'TI1', '96', 0, 9601), (9602, 'Disk', 'TI2', '96', 9601, 9601), (9603, 'Fan', 'TI2', '96', 9601, 9603), (9604, 'Cable', 'TI2', '97', 9601, 9699);" +
                "insert into unibase_stages (stageid, stagename, installedappid) values (9601, 'Triage', 901); insert into unibase_statecategories (statecategoryid, name, stageid) values (9606, 'Open', 9601);" +
                "insert into unibasecmn_tagcategories (tagcategoryid, appid, entityname) values (9601, 9601, 'TicketRequest'), (9602, 9601, 'TicketRequest'), (9603, 9603, 'TicketRequest');" +
                "insert into unibasecmn_tags (tagid, tagcategoryid, tagname) values (9601, 9601, 'Slow'), (9602, 9602, 'Slow'), (9603, 9603, 'Noisy')");
            // First call: user 9601 in app 9601 with code portal.
            var vik = await Prefill(9601, new { Id = 9601, Code = "portal" });
            // Second call: user 9604, an app with code self-appl-mgmt and no Id, and session app
            // 9603.
            var ada = await Prefill(9604, new { Code = "self-appl-mgmt" }, 9603);
            // Contact 9602, whose parent row carries user 9601, is chosen for the first call.
            Assert.Equal(9602L, vik["RequestForId"].Value);
            // For user 9604, the only option is contact 9605, whose parent row carries that user.
            Assert.Equal(9605L, Assert.Single(ada["RequestForId"].Options).Value);
            Assert.Equal(9601L, vik["TicketGroup"].Value);
            // Although at least twelve groups are in the table, the second call lists ten.
            Assert.Equal(10, ada["TicketGroup"].Options.Count);
            // Hardware's children are filtered by app. The first call gets Disk (app 9601) and the
            // second gets Fan (app 9603, the session app); Cable, with another group code and app,
            // appears in neither.
            Assert.Equal("Disk|Fan", Child(vik["TicketPoint"]) + "|" + Child(ada["TicketPoint"]));
            // Both calls get workflow 9601, the stage of app 901, and the second sets its state to
            // 9606, the state category of that stage.
            Assert.Equal("9601|9601|9606", vik["Workflow"].ExtendedInfo["WorkflowId"] + "|" + ada["Workflow"].ExtendedInfo["WorkflowId"] + "|" + ada["TicketStateId"].Value);
            // The two Slow tags of app 9601 give the first call one key; the second call gets
            // Noisy from app 9603.
            Assert.Equal("Slow|Noisy", Assert.Single(((Dictionary<object, object>)vik["Tags"].ExtendedInfo["SuggestionMap"]).Keys) + "|" + Assert.Single(((Dictionary<object, object>)ada["Tags"].ExtendedInfo["SuggestionMap"]).Keys));
        }

        [Fact]
        public async Task TicketRequestFormTakesAnAppWithoutCode()
        {
            // An app with an Id but no Code still gets a workflow, with StateTypeSubmitted 1.
            Assert.Equal(1, (await Prefill(9690, new { Id = 9690 }))["Workflow"].ExtendedInfo["StateTypeSubmitted"]);
        }
    }
}
