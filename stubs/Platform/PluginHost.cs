// Stand-in for the host platform's plug-in loading and API dispatch: settings, the container, the
// plug-in's dependency provider, its [SelectMethod]/[ActionMethod] methods and form action providers.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Unibase.Dependency;
using Unibase.Platform.Data;
using Unibase.Platform.DataSources.Attributes;

namespace Unibase.Configurations
{
    public static class ConfigurationRegistry
    {
        public static IConfiguration Configuration { get; set; } = new ConfigurationBuilder().Build();
    }
}

namespace Unibase.Platform.Host
{
    using Unibase.Configurations;

    public class ApiMethod
    {
        public MethodInfo Method { get; set; }
        public ApiMethodAttribute Attribute { get; set; }
    }

    public static class PluginHost
    {
        public static Assembly Plugin { get; private set; }
        public static List<ApiMethod> Methods { get; private set; } = new List<ApiMethod>();
        public static List<Type> FormActionProviders { get; private set; } = new List<Type>();

        /// <summary>Reads the settings, registers the stand-in's managers, then loads the plug-in.</summary>
        public static void Start(string pluginName = "Welvivia")
        {
            if (Plugin != null)
                return;
            ConfigurationRegistry.Configuration = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true)
                .AddEnvironmentVariables("WELVIVIA_")
                .Build();
            RequestTransaction.ConnectionString = Environment.GetEnvironmentVariable("WELVIVIA_DB") ?? ConfigurationRegistry.Configuration["ConnectionStrings:Welvivia"];
            StandIns.Register(DependencyConfig.Container);

            Plugin = Assembly.Load(pluginName);
            foreach (var type in Plugin.GetTypes().Where(t => typeof(IDependencyProvider).IsAssignableFrom(t) && !t.IsAbstract))
                ((IDependencyProvider)Activator.CreateInstance(type, true)).BuildContainer(DependencyConfig.Container);
            Methods = Plugin.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                .Select(m => new ApiMethod { Method = m, Attribute = m.GetCustomAttribute<ApiMethodAttribute>() })
                .Where(m => m.Attribute != null).ToList();
            FormActionProviders = Plugin.GetTypes().Where(t => t.GetInterface("IFormActionProvider") != null && !t.IsAbstract).ToList();
        }

        /// <summary>The identity that every request of this host carries, from the settings.</summary>
        public static AppIdentity Identity()
        {
            var section = ConfigurationRegistry.Configuration.GetSection("Identity");
            return new AppIdentity("host", long.Parse(section["TenantId"] ?? "1"))
            {
                UserId = long.Parse(section["UserId"] ?? "1"),
                Name = section["Name"],
                UnibaseId = section["UnibaseId"],
                IsAdmin = bool.Parse(section["IsAdmin"] ?? "false"),
                Settings = section.GetSection("Settings").GetChildren().ToDictionary(s => s.Key, s => new Setting { SettingValue = s.Value })
            };
        }

        /// <summary>Finds the registered service whose implementation declares the method, or makes one.</summary>
        private static object Instance(Type type)
        {
            var registered = DependencyConfig.Container.Types.FirstOrDefault(t => t.Value == type).Key;
            return registered != null ? DependencyConfig.Resolve(registered) : Activator.CreateInstance(type, true);
        }

        /// <summary>Calls an API method: ParamName1..5 bind by position, the body binds to the object parameter.</summary>
        public static async Task<object> CallAsync(string methodName, IDictionary<string, string> parameters, string body = null)
        {
            var api = Methods.FirstOrDefault(m => string.Equals(m.Attribute.MethodName, methodName, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("No API method " + methodName);
            var args = new List<object>();
            var names = api.Attribute.ParamNames;
            var position = 0;
            foreach (var p in api.Method.GetParameters())
            {
                var type = p.ParameterType;
                if (typeof(Request).IsAssignableFrom(type))
                    args.Add(type == typeof(SelectRequest) ? new SelectRequest { Identity = Identity() } : new ActionRequest { Identity = Identity() });
                else if (type == typeof(string) || type.IsValueType)
                {
                    var name = position < names.Length ? names[position] : null;
                    position++;
                    args.Add(name != null && parameters.TryGetValue(name, out var text) ? Convert(text, type) : (type.IsValueType ? Activator.CreateInstance(type) : null));
                }
                else
                    args.Add(body == null ? null : Bind(JsonConvert.DeserializeObject(body, type == typeof(object) ? typeof(ExpandoObject) : type)));
            }
            var result = api.Method.Invoke(Instance(api.Method.DeclaringType), args.ToArray());
            return await Await(result);
        }

        /// <summary>A request class's untyped properties hold the JSON as received (a JsonElement, as the host's binder gives them).</summary>
        private static object Bind(object value)
        {
            // Arrays in a body read as their JSON text, as a real host's binder gives them.
            if (value is IDictionary<string, object> fields)
                foreach (var key in fields.Where(f => f.Value is List<object>).Select(f => f.Key).ToList())
                    fields[key] = System.Text.Json.JsonDocument.Parse(JsonConvert.SerializeObject(fields[key])).RootElement;
            foreach (var p in value.GetType().GetProperties().Where(p => p.PropertyType == typeof(object) && p.CanWrite && p.GetValue(value) is Newtonsoft.Json.Linq.JToken))
                p.SetValue(value, System.Text.Json.JsonDocument.Parse(p.GetValue(value).ToString()).RootElement);
            return value;
        }

        public static async Task<object> Await(object result)
        {
            if (result is Task task)
            {
                await task;
                return task.GetType().GetProperty("Result")?.GetValue(task);
            }
            return result;
        }

        private static object Convert(string text, Type type)
        {
            if (type == typeof(bool))
                return text == "1" || bool.Parse(text);
            if (type == typeof(DateTime))
                return DateTime.Parse(text);
            return System.Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string ToJson(object value) => JsonConvert.SerializeObject(value, Formatting.Indented,
            new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });

        /// <summary>Saves a form through the form engine, as IFormManager.SaveDynamicFormAsync does.</summary>
        public static async Task<ActionResponse> FormAsync(string uniqueName, string body)
        {
            var forms = DependencyConfig.Resolve<Unibase.Platform.Forms.Managers.IFormManager>();
            var request = new ActionRequest { Identity = Identity() };
            var form = await forms.GetFormAsync(SelectRequest.FromRequest(request), uniqueName);
            if (form.Status != ResponseStatus.Success)
                return ActionResponse.CreateErrorResponse(form.Code, form.Message);
            return await forms.SaveDynamicFormAsync(request, form.Result.FormId, (ExpandoObject)Bind(JsonConvert.DeserializeObject<ExpandoObject>(body ?? "{}")));
        }

        /// <summary>Calls a form action provider's public method: the request, and each other parameter
        /// from the body's property of its name (RequestObject, DocParametersList, DefaultPKValue ... for the
        /// provider object).</summary>
        public static async Task<object> ProviderAsync(string provider, string method, string body)
        {
            var type = FormActionProviders.First(t => t.Name == provider || t.FullName == provider);
            IDictionary<string, object> values = JsonConvert.DeserializeObject<ExpandoObject>(body ?? "{}");
            object Value(string name) => values.FirstOrDefault(v => string.Equals(v.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
            T Bound<T>(string name) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(Value(name)));
            // Of the overloads, the one whose parameters the body names, else the one taking the provider object.
            var overloads = type.GetMethods().Where(x => x.Name == method).OrderBy(x => x.GetParameters().Length).ToList();
            var m = overloads.FirstOrDefault(x => x.GetParameters().All(p => p.ParameterType == typeof(ActionRequest) || Value(p.Name) != null)) ?? overloads.First();
            List<Unibase.Platform.Forms.Providers.DocParameter> Docs(object list) => ((IEnumerable<object>)list ?? new object[0]).Cast<IDictionary<string, object>>()
                .Select(d => new Unibase.Platform.Forms.Providers.DocParameter { DocType = (string)d["DocType"], Parameters = new Unibase.Platform.Forms.Providers.RowValues((IDictionary<string, object>)d["Parameters"]) }).ToList();
            var args = m.GetParameters().Select(p =>
                p.ParameterType == typeof(ActionRequest) ? new ActionRequest { Identity = Identity(), Session = Bound<Session>("Session") ?? new Session(), Entity = Value("Entity") as IDictionary<string, object> }
                : p.ParameterType == typeof(Unibase.Platform.Forms.Providers.FormActionProviderObject) ? new Unibase.Platform.Forms.Providers.FormActionProviderObject
                    { RequestObject = Value("RequestObject") as IDictionary<string, object>, DocParametersList = Docs(Value("DocParametersList")), DefaultPKValue = System.Convert.ToInt64(Value("DefaultPKValue") ?? 0L), IdValue = Value("IdValue"),
                      Form = Bound<Unibase.Platform.Forms.Infos.FormView>("Form"), CurrentApp = Bound<Unibase.Platform.Forms.Providers.CurrentApp>("CurrentApp") ?? new Unibase.Platform.Forms.Providers.CurrentApp() }
                : p.ParameterType == typeof(List<Unibase.Platform.Forms.Providers.DocParameter>) ? Docs(Value(p.Name))
                : p.ParameterType == typeof(object) || p.ParameterType == typeof(ExpandoObject) || p.ParameterType == typeof(IDictionary<string, object>) ? Value(p.Name)
                : Value(p.Name) == null ? null : Convert(System.Convert.ToString(Value(p.Name)), p.ParameterType)).ToArray();
            return await Await(m.Invoke(Activator.CreateInstance(type, true), args));
        }

        public static string ReadBody(string path) => path == null ? null : File.ReadAllText(path);
    }
}
