// Stand-in for the host platform's helpers (files, CSV, e-mail, auto-complete options), templates,
// followers and tags: only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using Unibase.Data;
using Unibase.Platform.Data;
using Unibase.Platform.Managers;

namespace Unibase.Helpers.FileHelper.Infos
{
    public class File
    {
        public string FileName { get; set; }
        public string FileType { get; set; }
        public string FileData { get; set; }
        public byte[] ByteData { get; set; }
    }
}

namespace Unibase.Core.Helpers.FileHelper.Object
{
    /// <summary>An uploaded file: its base64 data and where it goes under the tenant's folder.</summary>
    public class File
    {
        public File(string data, string name) { Data = data; Name = name; }
        public string Data { get; }
        public string Name { get; }
        public string FilePath { get; set; }
    }
}

namespace Unibase.Core.Helpers
{
    public interface IFileHelper
    {
        Unibase.Helpers.FileHelper.Infos.File GetFileInfo(string path);
        Task<string> SaveFileAsync(Unibase.Core.Helpers.FileHelper.Object.File file, long tenantId);
    }

    /// <summary>Files under the folder that the settings name (Files:Root), or the working folder.</summary>
    public class LocalFileHelper : IFileHelper
    {
        public static string Root => Unibase.Configurations.ConfigurationRegistry.Configuration["Files:Root"] ?? ".";

        /// <summary>A path under the working folder (the host's content root) taken as under Root instead.</summary>
        public static string Under(string path)
        {
            var relative = Path.GetRelativePath(Directory.GetCurrentDirectory(), Path.GetFullPath(path));
            return relative.StartsWith("..") || Path.IsPathRooted(relative) ? path : Path.Combine(Root, relative);
        }

        public Unibase.Helpers.FileHelper.Infos.File GetFileInfo(string path)
        {
            var bytes = System.IO.File.ReadAllBytes(Under(path));
            return new Unibase.Helpers.FileHelper.Infos.File { FileName = Path.GetFileNameWithoutExtension(path), FileType = Path.GetExtension(path).TrimStart('.'), FileData = Convert.ToBase64String(bytes), ByteData = bytes };
        }

        public async Task<string> SaveFileAsync(Unibase.Core.Helpers.FileHelper.Object.File file, long tenantId)
        {
            var path = Path.Combine(Root, file.FilePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            await System.IO.File.WriteAllBytesAsync(path, Convert.FromBase64String(file.Data));
            return file.FilePath;
        }
    }

    public static class ExcelHelper
    {
        /// <summary>Writes the table as a CSV file in the folder and returns the file's name.</summary>
        public static string DataTabletoCsv(string folder, DataTable table)
        {
            folder = LocalFileHelper.Under(folder);
            Directory.CreateDirectory(folder);
            var name = "data.csv";
            string Cell(object v) { var s = v is DBNull ? "" : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture); return s.IndexOfAny(new[] { ',', '"', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s; }
            var lines = new List<string> { string.Join(",", table.Columns.Cast<DataColumn>().Select(c => Cell(c.ColumnName))) };
            lines.AddRange(table.Rows.Cast<DataRow>().Select(r => string.Join(",", r.ItemArray.Select(Cell))));
            System.IO.File.WriteAllLines(Path.Combine(folder, name), lines);
            return name;
        }
    }
}

namespace Unibase.Core.Helpers.AutoComplete
{
    public class Option
    {
        public Option(string text, string value) { Text = text; Value = value; }
        public string Text { get; set; }
        public string Value { get; set; }
    }
}

namespace Unibase.Helpers.EmailHelper
{
    public static class EmailHelper
    {
        public static void Send(SmtpClient client, string to, string subject, string body, string cc, string from, string bcc, string replyTo, List<Attachment> attachments,
            bool IsBodyHtml = false, MailPriority mailPriority = MailPriority.Normal)
        {
            // This stub builds the message from only from, to, subject, body, the HTML flag and
            // the priority. It ignores cc, bcc, replyTo and attachments, which the helper's
            // signature is there to carry, so a test can't see copies, a reply address or attached
            // files.
            using var message = new MailMessage(from, to, subject, body) { IsBodyHtml = IsBodyHtml, Priority = mailPriority };
            client.Send(message);
        }
    }
}

namespace Unibase.Platform.Templates.Managers
{
    public interface ITemplateManager
    {
        Task<ActionResponse> GenerateTemplatePDFAsync(ActionRequest request, string printProviderKey, long id);
    }
}

namespace Unibase.Platform.Forms.Requests
{
    public class Follower
    {
        public long FollowerId { get; set; }
        public long FollowId { get; set; }
        public long UserId { get; set; }
    }
}

namespace Unibase.Platform.Forms.Infos
{
    public class Tag
    {
        public long TagId { get; set; }
        public string TagName { get; set; }
        public long TagCategoryId { get; set; }
    }

    public class TagCategory
    {
        public enum Property { CategoryName }
    }
}

namespace Unibase.Platform.Forms.Managers
{
    using Unibase.Platform.Forms.Infos;
    using Unibase.Platform.Forms.Requests;

    public interface IFollowerManager { Task<ActionResponse> AddFollowerAsync(ActionRequest request, Follower follower); }
    public partial interface ITagManager { Task<SelectResponse<List<Tag>>> GetTagsAsync(SelectRequest request); }

    public class FollowerManager : BaseManager, IFollowerManager
    {
        public async Task<ActionResponse> AddFollowerAsync(ActionRequest request, Follower follower)
        {
            var id = await Db.ScalarAsync(request.Transaction, "insert into unibase_followers (followid, userid) values (@f, @u) returning followerid",
                new[] { new Parameter("f", follower.FollowId), new Parameter("u", follower.UserId) });
            return ActionResponse.CreateSuccessResponse("Success", id);
        }
    }

    /// <summary>Tags with their category, filtered by the request (e.g. CategoryName).</summary>
    public partial class TagManager : BaseManager, ITagManager
    {
        public async Task<SelectResponse<List<Tag>>> GetTagsAsync(SelectRequest request)
        {
            var tags = await Db.QueryAsync<Tag>(request, "select t.tagid, t.tagname, t.tagcategoryid, c.categoryname from unibasecmn_tags t inner join unibasecmn_tagcategories c on c.tagcategoryid = t.tagcategoryid",
                request.Filter(), "order by tagid");
            return SelectResponse<List<Tag>>.CreateSuccessResponse("Success", tags, tags.Count);
        }
    }
}

namespace Unibase.Platform.Templates.Managers
{
    /// <summary>Writes a plain PDF that lists the record's fields, for the table its print provider names.</summary>
    public class TemplateManager : BaseManager, ITemplateManager
    {
        public async Task<ActionResponse> GenerateTemplatePDFAsync(ActionRequest request, string printProviderKey, long id)
        {
            var provider = await Db.TableAsync(request.Transaction, "select tablename, pkcolumn from unibase_printproviders where uniquekey = @k", new[] { new Parameter("k", printProviderKey) });
            if (provider.Rows.Count == 0)
                return ActionResponse.CreateErrorResponse("404", "No print provider " + printProviderKey);
            var record = await Db.TableAsync(request.Transaction, "select * from " + provider.Rows[0][0] + " where " + provider.Rows[0][1] + " = @id", new[] { new Parameter("id", id) });
            if (record.Rows.Count == 0)
                return ActionResponse.CreateErrorResponse("404", "No record " + id);
            var lines = record.Columns.Cast<DataColumn>().Select(c => c.ColumnName + ": " + record.Rows[0][c]).ToList();
            var path = Path.Combine(Unibase.Core.Helpers.LocalFileHelper.Root, "_files", "templates", printProviderKey + "_" + id + ".pdf");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllBytes(path, Pdf(lines));
            return ActionResponse.CreateSuccessResponse("Success", path);
        }

        /// <summary>A one-page PDF with the lines as text.</summary>
        private static byte[] Pdf(List<string> lines)
        {
            string Esc(string s) => s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            var text = "BT /F1 10 Tf 40 800 Td 14 TL " + string.Concat(lines.Select(l => "(" + Esc(l) + ") Tj T* ")) + "ET";
            var objects = new[] { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
                "<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (var i = 0; i < objects.Length; i++) { offsets.Add(pdf.Length); pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n"); }
            var xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (var o in offsets) pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.Latin1.GetBytes(pdf.ToString());
        }
    }
}
