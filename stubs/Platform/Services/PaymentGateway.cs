// Stand-in for the payment gateway (welviviapaymentgateway_*): gateway orders, unpaid unless a test marks them paid.
// Each gateway order is a "paymentgateway" state document; its payment_status stays UNPAID until a test writes another.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Unibase.Platform.Data;
using Unibase.Platform.Integrations.Requests;

namespace Unibase.Platform.Services
{
    public static partial class PaymentGateway
    {
        public static async Task<ActionResponse> ExecuteAsync(ActionRequest request, string code, ExecuteService service)
        {
            var payload = (IDictionary<string, object>)service.PayLoad;
            if (code == "welviviapaymentgateway_createorder")
            {
                var id = "order_" + Guid.NewGuid().ToString("N");
                // The payment link is built on the local host from the order id rather than issued
                // by the gateway.
                var state = new JObject { ["order_id"] = id, ["order_amount"] = Convert.ToDecimal(payload["OrderAmount"]), ["order_currency"] = (string)payload["OrderCurrency"],
                    ["order_status"] = "ACTIVE", ["payment_status"] = "UNPAID", ["payment_link"] = "http://localhost/pay/" + id, ["from"] = (string)payload["from"] };
                await ServiceState.SetAsync(request, "paymentgateway", id, state);
                return ServiceState.Answer(state);
            }
            if (code == "welviviapaymentgateway_getwelviviapaymentdetails")
            {
                var state = await ServiceState.GetAsync(request, "paymentgateway", Convert.ToString(payload["orderid"]));
                if (state == null)
                    return ActionResponse.CreateErrorResponse("404", "No gateway order " + payload["orderid"]);
                return ServiceState.Answer(new JArray(new JObject { ["order_id"] = state["order_id"], ["order_amount"] = state["order_amount"],
                    ["payment_status"] = state["payment_status"], ["bank_reference"] = state["bank_reference"] }));
            }
            return ActionResponse.CreateErrorResponse("404", "No service " + code);
        }
    }
}
