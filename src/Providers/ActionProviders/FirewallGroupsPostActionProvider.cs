/*
 * Handles the step after a firewall group form is saved. Newly listed machines are attached to the
 * group. For removed machines, their firewall rules or NAT port forwards are deleted through
 * integration service codes, and then the machines are detached. ExecuteAsync reads the saved
 * record and the group's document parameters from the provider object, writes machine and rule
 * rows through the repository, and reads firewall details and rule rows with GetDataTableAsync.
 * Each rule row keeps a JSON list of per-machine tracker entries; entries deleted on the firewall
 * are dropped from that list and the row is rewritten. The synchronous Execute passes the object
 * through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Welvivia.Managers;
using Unibase.Data;
using Unibase.Data.Expressions;
using Unibase.Data.Sql;
using Unibase.Dependency;
using Unibase.Platform.Data;
using Unibase.Platform.Forms.Providers;
using Unibase.Platform.Forms.Requests;
using Unibase.Platform.Integrations.Managers;
using Unibase.Platform.Integrations.Requests;
using Unibase.Platform.Keys;
using Unibase.Platform.Managers;

namespace WelviVia.Providers.ActionProviders
{
    public class FirewallGroupsPostActionProvider : BaseManager, IFormActionProvider
    {
        public string ControllerClass
        {
            get
            {
                // The returned string matches this class's namespace and type name.
                return "WelviVia.Providers.ActionProviders.FirewallGroupsPostActionProvider";
            }
        }

        public string FormActionName
        {
            get
            {
                return "FirewallgroupsPostAction";
            }
        }

        public string Description
        {
            get
            {
                return "Firewall groups Post Action ";
            }
        }

        public int ActionType
        {
            get
            {
                return 2;
            }
        }

        public UniqueKey UniqueId
        {
            get
            {
                return Welvivia.Resources.ActionProviders.FirewallGroupsPostActionProvider;
            }
        }

        public List<UniqueKey> AppliedApps
        {
            get
            {
                // A new empty list is built on every read, so no apps are named and changes made
                // to the returned list are not kept.
                return new List<UniqueKey>();
            }
        }

        public ActionResponse<ExpandoObject> Execute(ActionRequest request, object IdValue,
            ExpandoObject obj, List<DocParameter> docParametersList, ref long defaultPKValue)
        {
            // Returns success with obj exactly as given; the other arguments are unused and
            // defaultPKValue is left unchanged.
            return ActionResponse<ExpandoObject>.CreateSuccessResponse("200",
                obj);
        }

        public async Task<ActionResponse<FormActionResponse>> ExecuteAsync(ActionRequest request,
            FormActionProviderObject providerObject)
        {
            IDictionary<string, dynamic> requestObj = providerObject.RequestObject;
            var selectRequest = SelectRequest.FromRequest(request);
            var machinesAdded = "";
            var machinesRemoved = "";
            // These are dynamic so that, once deserialized, Count and indexing resolve against
            // List<string>; they stay empty strings when the key is absent, and they are only
            // indexed when both keys exist.
            dynamic addedArray = "";
            dynamic removedArray = "";
            // requestObj must hold RequestObj as an ExpandoObject that contains firewallgroupid,
            // whose value is read with ToString before conversion.
            IDictionary<string, dynamic> obj = (ExpandoObject)requestObj["RequestObj"];
            long firewallgroupid = Convert.ToInt64(obj["firewallgroupid"].ToString());
            var integrationService = DependencyConfig.Resolve<IIntegratorManager>();
            if (obj.ContainsKey("machinesadded"))
            {
                machinesAdded = obj["machinesadded"].ToString();
                // machinesadded is expected as a JSON array of strings, such as ["12","15"]; each
                // element is later converted with Convert.ToInt64.
                addedArray = JsonSerializer.Deserialize<List<string>>(machinesAdded);
            }

            if (obj.ContainsKey("machinesremoved"))
            {
                machinesRemoved = obj["machinesremoved"].ToString();
                removedArray = JsonSerializer.Deserialize<List<string>>(machinesRemoved);
            }

            var docParameters = (List<DocParameter>)requestObj["DocParameters"];
            // Find takes the first DocParameter with the firewall groups doc type; its Parameters
            // supply the group id when the record's own id is zero.
            var parameters = (IDictionary<string, object>)docParameters.Find(x => x.DocType == "bizgazewelvivia_firewallgroups")
                .Parameters;
            if (firewallgroupid == 0)
            {
                firewallgroupid = Convert.ToInt64(parameters["firewallgroupid"].ToString());
            }

            // Both keys must be present for any work; with only one of them, no machine rows
            // change and the method goes straight to the success response.
            if (obj.ContainsKey("machinesadded") && obj.ContainsKey("machinesremoved"))
            {
                for (int i = 0; i < addedArray.Count; i++)
                {
                    // Each added machine gets this group's id; the update result is not checked.
                    var updateRequest = await _repository.ExecuteAsync(request,
                    new Update("bizgazewelvivia_machines")
                        .Value("firewallgroupid", firewallgroupid)
                        .Where(Exp.Eq("bizgazewelvivia_machines.machineid",
                        Convert.ToInt64(addedArray[i]))));
                }

                for (int i = 0; i < removedArray.Count; i++)
                {
                    // Built once per removed machine and shared by both detach paths below, which
                    // set firewallgroupid to 0.
                    var detachMachine = new Update("bizgazewelvivia_machines").Value("firewallgroupid", 0)
                        .Where(Exp.Eq("bizgazewelvivia_machines.machineid", Convert.ToInt64(removedArray[i])));
                    var isMachineTracked = false;
                    // The firewall is reached through the machine's server: machines.serverid to
                    // servers.serverid, then servers.firewallid to firewalls.firewallid; only the
                    // first row's token and IP are used.
                    var getFirewallDetails = await GetDataTableAsync(selectRequest,
                        new Select()
                        .Columns("bizgazewelvivia_firewalls.apitoken,bizgazewelvivia_firewalls.firewallip")
                        .From("bizgazewelvivia_machines")
                        .InnerJoin("bizgazewelvivia_servers", Exp.EqColumns("bizgazewelvivia_machines.serverid",
                        "bizgazewelvivia_servers.serverid"))
                        .InnerJoin("bizgazewelvivia_firewalls", Exp.EqColumns(
                        "bizgazewelvivia_firewalls.firewallid",
                        "bizgazewelvivia_servers.firewallid"))
                        .Where("bizgazewelvivia_machines.machineid", Convert.ToInt64(removedArray[i])),
                        new List<Parameter>() { new Parameter("bizgazewelvivia_machines.machineid",
                        Convert.ToInt64(removedArray[i])) });

                    // A removed machine with no server/firewall chain gets no firewall work and is
                    // detached from the group at once.
                    if (getFirewallDetails.Rows.Count == 0)
                    {
                        await _repository.ExecuteAsync(request, detachMachine);
                        continue;
                    }

                    var apiToken = getFirewallDetails.Rows[0]["apitoken"].ToString();
                    var ipAddress = getFirewallDetails.Rows[0]["firewallip"].ToString();

                    // The group's rules are queried again for each removed machine, so trakerid
                    // values rewritten while handling an earlier machine are seen by later ones.
                    var firewallRules = new Select()
                    .AllColumns()
                    .From("bizgazewelvivia_firewallrules")
                    .Where("firewallgroupid", firewallgroupid);

                    var firewallRuleParameters = new List<Parameter>();
                    firewallRuleParameters.Add(new Parameter("firewallgroupid", firewallgroupid));
                    var firewallRulesTable = await GetDataTableAsync(selectRequest, firewallRules,
                         firewallRuleParameters);

                    if (firewallRulesTable.Rows.Count > 0)
                    {
                        for (var j = 0; j < firewallRulesTable.Rows.Count; j++)
                        {
                            // trakerid holds a JSON array of objects with machineid and trakerid,
                            // such as [{"machineid":7,"trakerid":3}]; a null or empty value skips
                            // the rule.
                            var trackerId = firewallRulesTable.Rows[j]["trakerid"].ToString();
                            var firewallruleidvalue = firewallRulesTable.Rows[j]["firewallruleid"];
                            if (!string.IsNullOrEmpty(trackerId))
                            {
                                var trackerids =
                                JsonSerializer.Deserialize<List<Dictionary<string, object>>>(trackerId
                                .ToString());
                                for (var k = 0; k < trackerids.Count; k++)
                                {
                                    // Each entry is re-serialized and read back with Newtonsoft
                                    // into an ExpandoObject, so its values are plain numbers or
                                    // strings that Convert accepts rather than JsonElement values,
                                    // which Convert cannot read.
                                    IDictionary<string, dynamic> trackeridvalue = Newtonsoft.Json.JsonConvert.DeserializeObject<ExpandoObject>
                                    (JsonSerializer.Serialize(trackerids[k]));
                                    var machineid = Convert.ToInt64(trackeridvalue["machineid"]);
                                    // Parsed as unsigned, so a negative stored tracker throws
                                    // here.
                                    var tracker = Convert.ToUInt64(trackeridvalue["trakerid"]);

                                    if (machineid == Convert.ToInt64(removedArray[i]))
                                    {
                                        isMachineTracked = true;
                                        var deleteNatRequest = new ExecuteService();
                                        // The same payload, carrying the tracker, the firewall API
                                        // token and the firewall IP as url, goes to whichever
                                        // service code is called.
                                        IDictionary<string, object> payLoad = new ExpandoObject();
                                        payLoad["tracker"] = tracker;
                                        payLoad["token"] = apiToken;
                                        payLoad["url"] = ipAddress;
                                        deleteNatRequest.PayLoad = (ExpandoObject)payLoad;

                                        ActionResponse deleteFirewallNatResponse = new ActionResponse();
                                        // Rule type 1 is handled as a port forward. Its tracker is
                                        // first resolved through GetFirewallNatIndexAsync, and the
                                        // resolved value replaces the stored tracker in the
                                        // payload before the NAT delete call. All other types are
                                        // deleted as plain rules using the stored tracker.
                                        if (Convert.ToInt32(firewallRulesTable.Rows[j]["ruletype"].ToString()) == 1)
                                        {
                                            var welviviaManager =
                                            DependencyConfig.Resolve<IWelviviaManager>();
                                            var updateNat = await welviviaManager.GetFirewallNatIndexAsync(
                                                selectRequest, ipAddress, apiToken,
                                                (long)tracker);
                                            if (updateNat.Result == null)
                                            {

                                                // A missing NAT index ends the whole action with a
                                                // 404 error carrying the manager's message; machine
                                                // and rule updates already written earlier in this
                                                // call are not reverted here.
                                                return ActionResponse<FormActionResponse>.CreateErrorResponse("404",
                                                updateNat.Message);
                                            }
                                            else
                                            {
                                                payLoad["tracker"] = updateNat.Result.ToString();
                                            }
                                            deleteFirewallNatResponse = await integrationService.
                                            ExecuteRequestByServiceCodeAsync(request,
                                            "pfsense_deletenatportforward",
                                            deleteNatRequest);
                                        }
                                        else
                                        {
                                            deleteFirewallNatResponse = await integrationService.
                                           ExecuteRequestByServiceCodeAsync(request,
                                            "pfsense_deleterule", deleteNatRequest);
                                        }

                                        var deleteFirewallNatJson = deleteFirewallNatResponse.Result;
                                        // A null Result leaves the entry in place and raises no
                                        // error; a non-null Result must be JSON with a code
                                        // property, which is compared as text to "200".
                                        if (deleteFirewallNatJson != null)
                                        {
                                            var code = JsonSerializer.Deserialize<Dictionary<string, object>>
                                                (deleteFirewallNatJson.ToString())["code"].ToString();
                                            if (code == "200")
                                            {
                                                // Removing entry k shifts the later entries down one
                                                // place, so k steps back to check the entry that
                                                // moves into slot k.
                                                trackerids.RemoveAt(k);
                                                k--;
                                                // When the last entry is removed, trakerid is saved
                                                // as an empty string rather than [], so the rule is
                                                // skipped by the empty check when later machines are
                                                // processed.
                                                var trackerdetailnew = "";
                                                if (trackerids.Count > 0)
                                                {
                                                    trackerdetailnew = JsonSerializer.Serialize(trackerids);
                                                }

                                                // This clears the machine's group only after the
                                                // firewall reports code "200" for at least one of
                                                // its entries. A machine whose deletes all fail
                                                // stays in the group; one with no matching tracker
                                                // entries is detached below.
                                                var removeMachineFirewall = await _repository.ExecuteAsync(request,
                                                    new Update("bizgazewelvivia_machines")
                                                    .Value("firewallgroupid", 0)
                                                    .Where(Exp.Eq("bizgazewelvivia_machines.machineid",
                                                    Convert.ToInt64(removedArray[i]))));

                                                // After each successful delete, the rule row is
                                                // rewritten with the shortened tracker list and
                                                // statusid 2.
                                                var firewallRuleUpdate = new Update("bizgazewelvivia_firewallrules")
                                                    .Values(new Dictionary<string, object> {
                                                { "trakerid", trackerdetailnew },
                                                { "statusid", 2 }
                                                            })
                                                    .Where(Exp.Eq("bizgazewelvivia_firewallrules.firewallruleid",
                                                         firewallruleidvalue));
                                                var firewallRuleResponse = await _repository.ExecuteAsync(request,
                                                          firewallRuleUpdate);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // True only when no tracker entry in any rule named this machine, so it is
                    // detached without any firewall call.
                    if (!isMachineTracked)
                    {
                        await _repository.ExecuteAsync(request, detachMachine);
                    }
                }
            }

            // The response returns the whole provider request object, not only RequestObj,
            // together with the provider object's default primary key value.
            FormActionResponse providerObj = new FormActionResponse() { Obj = (ExpandoObject)requestObj, PkValue = providerObject.DefaultPKValue };

            return ActionResponse<FormActionResponse>.CreateSuccessResponse("200", providerObj);
        }
    }
}
