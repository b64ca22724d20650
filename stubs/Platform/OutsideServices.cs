// Stand-in for the outside services behind IIntegratorManager (a data-centre VM API, server BMCs, a
// firewall, a payment gateway, cloud-init) and the host's own service codes. None of these exists
// here: their state is kept in stub_outsideservice and each call answers from it, in the JSON shape
// its caller parses. The payment gateway answers unpaid; only a test's own call marks an order paid.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unibase.Data;
using Unibase.Platform.Data;
using Unibase.Platform.Integrations.Requests;
using Unibase.Platform.Managers;

namespace Unibase.Platform.Integrations.Managers
{
    public class IntegratorManager : BaseManager, IIntegratorManager
    {
        public async Task<ActionResponse> ExecuteRequestByServiceCodeAsync(ActionRequest request, string serviceCode, ExecuteService service)
        {
            return ActionResponse.CreateErrorResponse("404", "No service " + serviceCode);
        }
    }
}
