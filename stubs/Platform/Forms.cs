// Stand-in for the host platform's form engine (Unibase.Platform.Forms.*): forms are rows of
// unibase_forms; a save runs the pre providers, writes the form's table, then runs the pre providers mapped
// to the completed action state and the post providers that unibase_formactions maps to the form.
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using Unibase.Data;
using Unibase.Platform.Data;
using Unibase.Platform.Forms.Infos;
using Unibase.Platform.Forms.Providers;
using Unibase.Platform.Managers;

namespace Unibase.Platform.Forms.Infos
{
    public class Form
    {
        public long FormId { get; set; }
        public string UniqueName { get; set; }
        public string TableName { get; set; }
        public string PkColumn { get; set; }
        public long FormInstalledAppId { get; set; }
    }
}

namespace Unibase.Platform.Forms.Providers
{
    public enum ActionProviderType { PRE = 1, POST = 2 }

    public partial class DocParameter
    {
        public string DocType { get; set; }
        public dynamic Parameters { get; set; }
    }

    /// <summary>A saved row's values, which providers read as a dictionary or by member name.</summary>
    public sealed class RowValues : System.Dynamic.DynamicObject, IDictionary<string, object>
    {
        private readonly IDictionary<string, object> _values;
        public RowValues(IDictionary<string, object> values) { _values = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase); }
        public override bool TryGetMember(System.Dynamic.GetMemberBinder binder, out object result) => _values.TryGetValue(binder.Name, out result);
        public override bool TrySetMember(System.Dynamic.SetMemberBinder binder, object value) { _values[binder.Name] = value; return true; }
        public object this[string key] { get => _values[key]; set => _values[key] = value; }
        public ICollection<string> Keys => _values.Keys;
        public ICollection<object> Values => _values.Values;
        public int Count => _values.Count;
        public bool IsReadOnly => false;
        public void Add(string key, object value) => _values.Add(key, value);
        public bool ContainsKey(string key) => _values.ContainsKey(key);
        public bool Remove(string key) => _values.Remove(key);
        public bool TryGetValue(string key, out object value) => _values.TryGetValue(key, out value);
        public void Add(KeyValuePair<string, object> item) => _values.Add(item);
        public void Clear() => _values.Clear();
        public bool Contains(KeyValuePair<string, object> item) => _values.Contains(item);
        public void CopyTo(KeyValuePair<string, object>[] array, int index) => _values.CopyTo(array, index);
        public bool Remove(KeyValuePair<string, object> item) => _values.Remove(item);
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _values.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _values.GetEnumerator();
    }

    public partial class FormActionProviderObject
    {
        public IDictionary<string, object> RequestObject { get; set; }
        public List<DocParameter> DocParametersList { get; set; } = new List<DocParameter>();
        public long DefaultPKValue { get; set; }
        public object IdValue { get; set; }
    }

    public partial class FormActionResponse
    {
        public object Obj { get; set; }
        public long PkValue { get; set; }
        public string Message { get; set; }
    }

    public interface IFormActionProvider
    {
        string ControllerClass { get; }
        string FormActionName { get; }
        string Description { get; }
        Unibase.Platform.Keys.UniqueKey UniqueId { get; }
        int ActionType { get; }
        List<Unibase.Platform.Keys.UniqueKey> AppliedApps { get; }
        Task<ActionResponse<FormActionResponse>> ExecuteAsync(ActionRequest request, FormActionProviderObject providerObject);
    }

    public class BaseFormActionProvider : BaseManager { }
}

namespace Unibase.Platform.Forms.Managers
{
    public interface IFormManager
    {
        Task<SelectResponse<Form>> GetFormAsync(SelectRequest request, string uniqueName);
        Task<ActionResponse> SaveDynamicFormAsync(ActionRequest request, long formId, ExpandoObject values, object options = null, int mode = 0, bool runActions = true);
    }

    public class FormManager : BaseManager, IFormManager
    {
        public async Task<SelectResponse<Form>> GetFormAsync(SelectRequest request, string uniqueName)
        {
            var rows = Db.Map<Form>(await Db.TableAsync(request.Transaction,
                "select formid, uniquename, tablename, pkcolumn, installedappid as forminstalledappid from unibase_forms where lower(uniquename) = lower(@n)",
                new[] { new Parameter("n", uniqueName) }));
            return Db.One(rows, "No form " + uniqueName);
        }

        private static async Task<List<IFormActionProvider>> ProvidersAsync(ActionRequest request, Form form, ActionProviderType type, ActionState state = ActionState.Beginning)
        {
            var table = await Db.TableAsync(request.Transaction, "select providerclass from unibase_formactions where lower(formuniquename) = lower(@n) and actiontype = @t and actionstate = @s order by formactionid",
                new[] { new Parameter("n", form.UniqueName), new Parameter("t", (int)type), new Parameter("s", (int)state) });
            return table.Rows.Cast<DataRow>()
                .Select(r => Host.PluginHost.FormActionProviders.First(p => p.FullName == (string)r[0]))
                .Select(p => (IFormActionProvider)Activator.CreateInstance(p, true)).ToList();
        }

        public async Task<ActionResponse> SaveDynamicFormAsync(ActionRequest request, long formId, ExpandoObject values, object options = null, int mode = 0, bool runActions = true)
        {
            var forms = Db.Map<Form>(await Db.TableAsync(request.Transaction, "select formid, uniquename, tablename, pkcolumn, installedappid as forminstalledappid from unibase_forms where formid = @id", new[] { new Parameter("id", formId) }));
            if (forms.Count == 0)
                return ActionResponse.CreateErrorResponse("404", "No form " + formId);
            var form = forms[0];
            IDictionary<string, object> obj = values;
            foreach (var pre in await ProvidersAsync(request, form, ActionProviderType.PRE))
            {
                var res = await pre.ExecuteAsync(request, new FormActionProviderObject { RequestObject = obj });
                if (res.Status != ResponseStatus.Success)
                    return ActionResponse.CreateErrorResponse(res.Code, res.Message);
                if (res.Result?.Obj is IDictionary<string, object> changed)
                    obj = changed;
            }

            var (saved, row) = await SaveRowAsync(request, form.TableName, form.PkColumn, obj, form.FormInstalledAppId);
            if (saved.Status != ResponseStatus.Success)
                return saved;
            var id = (long)row[form.PkColumn.ToLowerInvariant()];
            // A form over several tables holds the row of each further table under that table's name.
            var docs = new List<DocParameter> { new DocParameter { DocType = form.TableName, Parameters = new RowValues(row) } };
            var keys = new Dictionary<string, object> { [form.PkColumn.ToLowerInvariant()] = id };
            foreach (DataRow table in (await Db.TableAsync(request.Transaction, "select tablename, pkcolumn from unibase_formtables where lower(formuniquename) = lower(@n) order by formtableid",
                new[] { new Parameter("n", form.UniqueName) })).Rows)
            {
                if (!(obj.TryGetValue((string)table[0], out var value) && value is IDictionary<string, object> tableValues))
                    continue;
                // The keys of the rows saved before it go to this row where its column is missing or 0.
                foreach (var k in keys.Where(k => !tableValues.TryGetValue(k.Key, out var v) || Convert.ToInt64(v ?? 0L) == 0).ToList())
                    tableValues[k.Key] = k.Value;
                var (childSaved, childRow) = await SaveRowAsync(request, (string)table[0], (string)table[1], tableValues, 0);
                if (childSaved.Status != ResponseStatus.Success)
                    return childSaved;
                keys[((string)table[1]).ToLowerInvariant()] = childRow[((string)table[1]).ToLowerInvariant()];
                docs.Add(new DocParameter { DocType = (string)table[0], Parameters = new RowValues(childRow) });
            }

            if (runActions)
            {
                // Pre providers mapped to the completed state run once the save has completed, with each table's form values and new key.
                var completed = new ActionRequest { Context = request.Context, ActionState = ActionState.Completed, Parameters = new ActionParameters { FormValues = obj } };
                var formDocs = docs.Select(d => new DocParameter { DocType = d.DocType, Parameters = d.DocType == form.TableName
                    ? obj.Where(kv => !docs.Exists(t => t.DocType == kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value) : obj[d.DocType] }).ToList();
                foreach (var pre in await ProvidersAsync(request, form, ActionProviderType.PRE, ActionState.Completed))
                {
                    var res = await pre.ExecuteAsync(completed, new FormActionProviderObject { RequestObject = obj, DocParametersList = formDocs, DefaultPKValue = id, IdValue = id });
                    if (res.Status != ResponseStatus.Success)
                        return ActionResponse.CreateErrorResponse(res.Code, res.Message);
                }
                foreach (var post in await ProvidersAsync(request, form, ActionProviderType.POST))
                {
                    IDictionary<string, object> requestObject = new ExpandoObject();
                    requestObject["RequestObj"] = obj;
                    requestObject["DocParameters"] = docs;
                    var res = await post.ExecuteAsync(request, new FormActionProviderObject { RequestObject = requestObject, DocParametersList = docs, DefaultPKValue = id, IdValue = id });
                    if (res.Status != ResponseStatus.Success)
                        return ActionResponse.CreateErrorResponse(res.Code, res.Message);
                }
            }
            return ActionResponse.CreateSuccessResponse("Success", id);
        }

        /// <summary>Inserts (no key) or updates the table's row from the values that are its columns; a new
        /// document of an app starts in the app's first stage. The key goes back into the values.</summary>
        private async Task<(ActionResponse Saved, Dictionary<string, object> Row)> SaveRowAsync(ActionRequest request, string table, string pkColumn, IDictionary<string, object> obj, long appId)
        {
            var columns = (await Db.TableAsync(request.Transaction, "select column_name from information_schema.columns where table_name = lower(@t)", new[] { new Parameter("t", table) }))
                .Rows.Cast<DataRow>().Select(r => (string)r[0]).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var row = obj.Where(kv => columns.Contains(kv.Key) && !kv.Key.Equals(pkColumn, StringComparison.OrdinalIgnoreCase))
                .ToDictionary(kv => kv.Key.ToLowerInvariant(), kv => Scalar(kv.Value));
            var key = obj.FirstOrDefault(kv => kv.Key.Equals(pkColumn, StringComparison.OrdinalIgnoreCase)).Value;
            long id = key == null ? 0 : Convert.ToInt64(key);
            if (appId != 0 && id == 0 && columns.Contains("stageid") && columns.Contains("installedappid") && Convert.ToInt64(row.GetValueOrDefault("stageid") ?? 0L) == 0)
            {
                obj["installedappid"] = row["installedappid"] = appId;
                obj["stageid"] = row["stageid"] = await Db.ScalarAsync(request.Transaction, "select coalesce(min(stageid), 0) from unibase_stages where installedappid = @a", new[] { new Parameter("a", appId) });
            }
            var saved = id != 0 && row.Count == 0 ? ActionResponse.CreateSuccessResponse("Success", new Dictionary<string, object> { ["_Id"] = id })
                : await _repository.SaveAsync(request, new EntityOptions { TableName = table, PkColumn = pkColumn, IsIdentity = true, IsNewEntity = id == 0, Id = id }, row);
            if (saved.Status == ResponseStatus.Success)
                obj[pkColumn.ToLowerInvariant()] = row[pkColumn.ToLowerInvariant()] = (long)((IDictionary<string, object>)saved.Result)["_Id"];
            return (saved, row);
        }

        /// <summary>JSON values (arrays, objects, System.Text.Json elements) are stored as their text.</summary>
        private static object Scalar(object value) =>
            value is System.Text.Json.JsonElement e ? (e.ValueKind == System.Text.Json.JsonValueKind.String ? e.GetString() : e.ValueKind == System.Text.Json.JsonValueKind.Null ? null : e.GetRawText()) :
            value is string || value is null || value.GetType().IsPrimitive || value is decimal || value is DateTime ? value : Newtonsoft.Json.JsonConvert.SerializeObject(value);
    }
}
