/*
 * Creates a support ticket for a contact by filling and saving a dynamic support form, then emails
 * the contact an acknowledgement that includes the ticket number. SaveTicketAsync checks the
 * support form, the contact id, the contact and its email, the ticket group, a tag in the Support
 * category and a series for the form. It returns a "404" error at the first check that fails.
 * Attached documents are written through the file helper before the form is saved. The saved
 * ticket is then reloaded to read its number for the mail. GetFileNamePart trims directory parts
 * from incoming file names and types.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Linq.Expressions;
using System.Dynamic;
using System.Text.Json;

using Unibase.Platform.Series.Infos;
using Unibase.Platform.Series.Managers;
using Unibase.Platform.Data;
using Unibase.Platform.DataSources.Attributes;
using Unibase.Platform.Forms.Managers;
using Unibase.Platform.Forms.Infos;
using Bizgaze.CRM.Contacts.Managers;
using Bizgaze.CRM.Contacts.Infos;
using Bizgaze.Transact.Invoices.Managers;
using Unibase.Data.Expressions;
using Unibase.Platform.Forms.Requests;
using Unibase.Core.Helpers;
using Unibase.Core.Helpers.FileHelper.Object;
using Unibase.Dependency;
using System.Net.Mail;
using Bizgaze.Support.Managers;
using Welvivia.Requests;

namespace Welvivia.Managers
{
    internal partial class WelviviaManager
    {

        /// <summary>
        /// Exposed as the "saveticket" action. Its success response carries only a message and a
        /// null Ticket, so callers learn the ticket number from the email rather than from the
        /// response.
        /// </summary>
        [ActionMethod(
          AppName = "hireserver",
          PackageName = "welvivia",
          ModuleName = "machines",
          UniqueName = "bizgaze_welvivia_servers_saveticket",
          ApiName = "Save Ticket",
          MethodName = "saveticket",
          Description = "Save support ticket"
      )]
        public async Task<ActionResponse<Ticket>> SaveTicketAsync(ActionRequest aRequest, Ticket obj)
        {
            SelectRequest sRequest = SelectRequest.FromRequest(aRequest);
            var formInfo = await _formManager.GetFormAsync(sRequest,"Bizgaze_Extension_Support_Support_App_Support_CreateForm");
            if (formInfo.Result == null)
            {
                return ActionResponse<Ticket>.CreateErrorResponse("404", "Support form doesn't exists");
            }
            // A zero contact id is rejected before any contact lookup is attempted.
            if(obj.ContactId == 0){
                return ActionResponse<Ticket>.CreateErrorResponse("404", "Invalid contact id");
            }
            var cInfo = await _contactManager.GetContactAsync(sRequest, obj.ContactId);
            if (cInfo.Status == ResponseStatus.Failure || cInfo.Result == null)
            {
                return ActionResponse<Ticket>.CreateErrorResponse("404", cInfo.Message);
            }
            // An email address is required because the acknowledgement mail is sent to it and it
            // is also copied into the form's emailaddress field.
            if (string.IsNullOrEmpty(cInfo.Result.EmailAddress))
            {
                return ActionResponse<Ticket>.CreateErrorResponse("404", "No email found");
            }
            var document = JsonSerializer.Serialize(obj.Documents);
            string documentData = string.Empty;
            List<ExpandoObject> Documents = new List<ExpandoObject>();            
            // Documents is serialized first so that several empty shapes can be detected by text:
            // null gives "null", the number 0 gives "0", and an empty or "0" string gives the
            // quoted forms. In any of these cases documentData stays empty and no files are
            // written.
            if (document != "\"\"" && document != "\"0\"" && document != "0" && document != "null")
            {
                var resultDownloads = JsonSerializer.Deserialize<List<ExpandoObject>>(document);
                // An entry holding only FileId 0 is always placed first, so two uploaded files
                // serialize as three entries.
                dynamic fileId = new ExpandoObject();
                fileId.FileId = 0;
                Documents.Add(fileId as ExpandoObject);
                foreach (dynamic item in resultDownloads)
                {
                    IDictionary<string, object> fileInfo = item as IDictionary<string, object>;
                    string data = fileInfo["FileData"].ToString();
                    // Each file gets its own new GUID folder under the tenant, so two uploads with
                    // the same name never share a path. For tenant 5, FileName "C:\docs\a" and
                    // FileType "pdf", the path is "_files/documents/5/<guid>/a.pdf".
                    string FilePath = "_files/documents/"+ sRequest.Identity.TenantId +"/"+ Guid.NewGuid()+"/" + GetFileNamePart(fileInfo["FileName"].ToString()) + "." + GetFileNamePart(fileInfo["FileType"].ToString());
                    File file = new File(data, string.Empty);

                    file.FilePath = FilePath;
                    // The path returned by the file helper, not the requested one, is stored on
                    // the entry.
                    string tenantPath = await DependencyConfig.Resolve<IFileHelper>().SaveFileAsync(file, sRequest.Identity.TenantId);
                    fileInfo["FilePath"] = tenantPath.ToString();
                    // The file content is cleared after saving so the serialized documentid field
                    // holds only paths and metadata, not the raw data.
                    fileInfo["FileData"] = "";
                    fileInfo["Status"] = "Uploaded";
                    fileInfo["FileId"] = 0;
                    Documents.Add(fileInfo as ExpandoObject);
                }
                documentData = JsonSerializer.Serialize(Documents);
            }

            var ticketGroupInfo = await _supportManager.GetTicketGroupAsync(sRequest, obj.TicketGroupId);
            if (ticketGroupInfo.Result == null)
            {
                return ActionResponse<Ticket>.CreateErrorResponse("404", "Ticket group doesn't exist");
            }
            long supportSettingId = ticketGroupInfo.Result.SupportSettingId;
            // Only the first tag whose category is named "Support" is used, and it becomes the
            // single navigation tag of the ticket.
            sRequest.Filter(Exp.Eq(TagCategory.Property.CategoryName.ToString(), "Support"));
            var tags = await _tagManager.GetTagsAsync(sRequest);

            if (tags.Result == null || tags.Result.Count == 0)
            {
               return ActionResponse<Ticket>.CreateErrorResponse("404", "Tags doesnot found with category name :" + "Support");
            }          

            
            // The series is chosen by the form's installed app id, and the first match is used to
            // generate the ticket code from the current UTC time.
            sRequest.Filter(Exp.Eq(Series.Property.FormInstalledAppId.ToString(), formInfo.Result.FormInstalledAppId));
            var sInfo = await _seriesManager.GetSeriesAsync(sRequest);
            if (sInfo.Result == null)
            {
                return ActionResponse<Ticket>.CreateErrorResponse("404", "series doesnot exist");
            }
            var seriesInfo = await _seriesManager.GenerateSeriesCodeForQueueAsync(aRequest, sInfo.Result[0].SeriesId, DateTime.UtcNow);
            
            dynamic portalTag = new ExpandoObject();
            portalTag.TagId = tags.Result[0].TagId;
            portalTag.TagName = tags.Result[0].TagName;
            portalTag.TicketGroupId = obj.TicketGroupId;
            portalTag.SupportSettingId = supportSettingId;
            // Navigation tag and support map are passed to the form as JSON arrays holding one
            // object each. The map holds a fixed "0" latitude and longitude.
            string navigationtag = JsonSerializer.Serialize(new List<ExpandoObject> { portalTag as ExpandoObject });
            dynamic support = new ExpandoObject();
            support.Latitude = "0";
            support.Longitude = "0";
            string supportmap = JsonSerializer.Serialize(new List<ExpandoObject> { support as ExpandoObject });

            dynamic requestBody = new ExpandoObject();

            // Contact, email, phone and user name come from the looked-up contact. The fixed "0",
            // "1", "2" and "|" values are sent to the form as-is.
            requestBody.ticketid = obj.TicketId;
            requestBody.userid = obj.ContactId;
            requestBody.contactid = obj.ContactId;
            requestBody.contactname = "0";
            requestBody.organizationid = "0";
            requestBody.emailnameid = "2";
            requestBody.phonenameid = "2";
            requestBody.phonetype = "1";
            requestBody.ticketissueid = 0;
            requestBody.contactaddressid = "0";
            requestBody.userroleid = "0";
            requestBody.userrole_userid = obj.ContactId;
            requestBody.userbranchid = "0";
            requestBody.unibaseid = cInfo.Result.UnibaseId;
            requestBody.reftenantid = "0";
            requestBody.navigationtag = navigationtag;
            requestBody.emailaddress = cInfo.Result.EmailAddress;
            requestBody.phonenumber = cInfo.Result.PhoneNumber;
            requestBody.username = cInfo.Result.ContactName;
            requestBody.roleid = "0";
            requestBody.seriesid = 0;
            requestBody.priorityid = obj.PriorityId;
            requestBody.issueids = "|";
            requestBody.supportmap = supportmap;
            requestBody.documentid = documentData;
            requestBody.description = obj.Description;
            requestBody.ticketno = seriesInfo.Result.SeriesCode.ToString();
            // The form save returns the new record's id as its result, which is converted to a
            // long ticket id below.
            var formResult = await _formManager.SaveDynamicFormAsync(aRequest, formInfo.Result.FormId, requestBody as ExpandoObject, null, 0, true);
            if(formResult.Status == ResponseStatus.Failure)
            {
                return ActionResponse<Ticket>.CreateErrorResponse("404", formResult.Message);
            }
            long ticketId = Convert.ToInt64(formResult.Result);
            string ticketNo = string.Empty;
            // A zero id counts as failure. Otherwise the ticket is reloaded, and its stored
            // TicketNo, not the generated series code, is used in the mail subject and body.
            if(ticketId != 0){
                var ticketInfo = await GetSupportTicketByIdAsync(sRequest, ticketId);
                if (ticketInfo.Result == null)
                {
                    return ActionResponse<Ticket>.CreateErrorResponse("404", "Ticket doesnot exist with ticketid:" + ticketId.ToString());
                }
                ticketNo = ticketInfo.Result.TicketNo;
            }
            else{
                return ActionResponse<Ticket>.CreateErrorResponse("404", "Ticekt id can not be zero");
            }

            string body = "<p>Dear "+cInfo.Result.ContactName+",<br></p><p>We would like to acknowledge that we have received your request and a ticket has been created with<h4> Ticket Number : "+ ticketNo +"</h4></p><p>We are working towards resolving your query at the erliest.We thank you for your patience.</p>";
            // The setting is Base64 text that decodes to "email:password". The part before the
            // first colon is used as the sender account, and the part after it is used as the
            // password.
            var setting = Unibase.Configurations.ConfigurationRegistry.Configuration["DefaultEmailSettings:setting"];
            if(!string.IsNullOrEmpty(setting)){
                setting = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(setting));                                 
                string[] settingValues = setting.Split(':');
                string email = settingValues[0];
                string password = settingValues[1];

                // Host, port, default-credential and SSL flags come from DefaultEmailSettings.
                // int.Parse and bool.Parse throw if a key is missing or malformed.
                var smtpClient = new SmtpClient(Unibase.Configurations.ConfigurationRegistry.Configuration["DefaultEmailSettings:smtpclient"])
                {
                    Port = int.Parse(Unibase.Configurations.ConfigurationRegistry.Configuration["DefaultEmailSettings:port"]),
                    UseDefaultCredentials = bool.Parse(Unibase.Configurations.ConfigurationRegistry.Configuration["DefaultEmailSettings:defaultcredentials"]),
                    EnableSsl = bool.Parse(Unibase.Configurations.ConfigurationRegistry.Configuration["DefaultEmailSettings:enablessl"]),
                    Credentials = new System.Net.NetworkCredential(email, password),
                };
                Unibase.Helpers.EmailHelper.EmailHelper.Send
                    (smtpClient, cInfo.Result.EmailAddress, "Track Your Ticket Number : "+ ticketNo +"", body, null,email, null, null, null, IsBodyHtml: true, mailPriority: MailPriority.Normal);
            }
            else{
                // By this point the files and the ticket have already been saved, so this error is
                // returned for a ticket that exists.
                return ActionResponse<Ticket>.CreateErrorResponse("404", "No mail setting found");
            }          
            return ActionResponse<Ticket>.CreateSuccessResponse("Ticket created successfully",null);
        }

        /// <summary>
        /// Keeps the text after the last '/' or '\\'. For example, "a/b\\c.txt" gives "c.txt", a
        /// value with no separator is returned whole, and a trailing separator gives an empty
        /// string.
        /// </summary>
        private static string GetFileNamePart(string value)
        {
            int index = value.LastIndexOfAny(new[] { '/', '\\' });
            return index >= 0 ? value.Substring(index + 1) : value;
        }
    }
}
