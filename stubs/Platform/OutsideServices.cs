// Stand-in for the outside services behind IIntegratorManager (a data-centre VM API, server BMCs, a
// firewall, a payment gateway, cloud-init) and the host's own service codes. None of these exists
// here: their state is kept in stub_outsideservice and each call answers from it, in the JSON shape
// its caller parses (stubs/Platform/Services). The payment gateway answers unpaid; only a test's own
// call marks an order paid.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unibase.Data;
using Unibase.Platform.Data;
using Unibase.Platform.Integrations.Requests;
using Unibase.Platform.Managers;
using Unibase.Platform.Services;

namespace Unibase.Platform.Integrations.Managers
{
    public class IntegratorManager : BaseManager, IIntegratorManager
    {
        public Task<ActionResponse> ExecuteRequestByServiceCodeAsync(ActionRequest request, string serviceCode, ExecuteService service)
        {
            var code = serviceCode.ToLowerInvariant();
            if (code.StartsWith("proxmoxdc_")) return DataCentre.ExecuteAsync(request, code, service);
            if (code.StartsWith("redfish_")) return Bmc.ExecuteAsync(request, code, service);
            if (code.StartsWith("pfsense_")) return Firewall.ExecuteAsync(request, code, service);
            if (code.StartsWith("welviviapaymentgateway_")) return PaymentGateway.ExecuteAsync(request, code, service);
            if (code.StartsWith("customcloudinit_")) return CloudInit.ExecuteAsync(request, code, service);
            if (code == "audits_getaudits") return Audits.ExecuteAsync(request, code, service);
            if (code == "hireserverinternal_createfirewallgroups") return FirewallGroups.ExecuteAsync(request, code, service);
            return Task.FromResult(ActionResponse.CreateErrorResponse("404", "No service " + serviceCode));
        }
    }
}

namespace Unibase.Platform.Services
{
    /// <summary>The outside services' state: one jsonb document per (kind, key) in stub_outsideservice.</summary>
    public static class ServiceState
    {
        public static async Task<JObject> GetAsync(Request request, string kind, string key)
        {
            var text = await Db.ScalarAsync(request.Transaction, "select state::text from stub_outsideservice where kind = @k and key = @id", new[] { new Parameter("k", kind), new Parameter("id", key) });
            return text == null ? null : JObject.Parse((string)text);
        }

        public static async Task<List<(string Key, JObject State)>> ListAsync(Request request, string kind)
        {
            var table = await Db.TableAsync(request.Transaction, "select key, state::text from stub_outsideservice where kind = @k order by key", new[] { new Parameter("k", kind) });
            return table.Rows.Cast<DataRow>().Select(r => ((string)r[0], JObject.Parse((string)r[1]))).ToList();
        }

        public static Task SetAsync(Request request, string kind, string key, JObject state) =>
            Db.ExecuteAsync(request.Transaction, "insert into stub_outsideservice (kind, key, state) values (@k, @id, @s::jsonb) on conflict (kind, key) do update set state = excluded.state",
                new[] { new Parameter("k", kind), new Parameter("id", key), new Parameter("s", state.ToString(Formatting.None)) });

        public static Task DeleteAsync(Request request, string kind, string key) =>
            Db.ExecuteAsync(request.Transaction, "delete from stub_outsideservice where kind = @k and key = @id", new[] { new Parameter("k", kind), new Parameter("id", key) });

        /// <summary>A service's answer: Result is the JSON text its caller parses.</summary>
        public static ActionResponse Answer(object json) => ActionResponse.CreateSuccessResponse("200", json is string s ? s : JsonConvert.SerializeObject(json));
    }
}
