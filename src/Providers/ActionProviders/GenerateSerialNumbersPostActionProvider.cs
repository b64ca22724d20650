/*
 * A post-save form action that, when a saved record's request carries a document parameter of the
 * "bizgazetransact_dcs" doc type whose dctypeid is 1, hands serial-number generation for that
 * record to the reminder manager's task runner and returns a success notice. Every other case
 * returns a success with an empty message and the same primary key. GenerateSerialNoAsync is the
 * task body: it resolves the manager, calls generation with the branch and record ids, and turns
 * an error status into an error response.
 */
using Bizgaze.CRM.Companies.Managers;
using Bizgaze.Transact.Inventory.Managers;
using Welvivia.Managers;
using Serilog;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading.Tasks;
using Unibase.Core;
using Unibase.Data.Sql;
using Unibase.Dependency;
using Unibase.Platform.Data;
using Unibase.Platform.Forms.Managers;
using Unibase.Platform.Forms.Providers;
using Unibase.Platform.Forms.Requests;
using Unibase.Platform.Keys;
using Unibase.Platform.Managers;
using Unibase.Platform.Reminders.Managers;

namespace WelviVia.Providers.ActionProviders
{
    public class GenerateSerialNumbersPostActionProvider : BaseFormActionProvider, IFormActionProvider
    {
        public string ControllerClass => "WelviVia.Providers.ActionProviders.GenerateSerialNumbersPostActionProvider";

        public string FormActionName => "Welvivia GenerateSerial Numbers";

        public string Description => "Welvivia GenerateSerial Numbers";

        public UniqueKey UniqueId => Welvivia.Resources.ActionProviders.Welvivia_GenerateSerialNumbers_PostActionProvider;

        public int ActionType => (int)ActionProviderType.POST;

        public List<UniqueKey> AppliedApps
        {
            get
            {
                return new() { Welvivia.Resources.ActionProviders.Welvivia_GenerateSerialNumbers_PostActionProvider };
            }
        }

        public async Task<ActionResponse<FormActionResponse>> ExecuteAsync(ActionRequest request, FormActionProviderObject providerObject)
        {
            var configUtil = DependencyConfig.Resolve<IDcManager>();
            var dcId = providerObject.IdValue;
            IDictionary<string, dynamic> dynObj = providerObject.RequestObject;
            var dicDoc = providerObject.DocParametersList;
            var defaultPKValue = providerObject.DefaultPKValue;

            SelectRequest sRequest = new(request.Transaction)
            {
                Identity = request.Identity
            };

            var response = new ActionResponse<ExpandoObject>();

            // A zero primary key skips the lookup and falls through to the plain success response.
            if (defaultPKValue != 0)
            {
                // The explicit cast requires the stored value to be a List<DocParameter>; any
                // other runtime type throws InvalidCastException.
                var docParamList = dynObj["DocParameters"];
                // Find returns the first parameter of that doc type, or null when there is none,
                // in which case the plain success is returned.
                var dcsDocParams = ((List<DocParameter>)docParamList).Find(x => x.DocType == "bizgazetransact_dcs");
                dynamic dcsObj = "";
                long BranchId = 0;

                if (dcsDocParams is not null)
                {
                    dcsObj = (IDictionary<string, object>)dcsDocParams.Parameters;
                    // The ship-to address id is the value passed to generation as the branch id.
                    BranchId = (long)dcsObj["shiptoaddressid"];
                    // Only a dctypeid of 1 starts generation; any other value leads to the plain
                    // success response.
                    if ((int)dcsObj["dctypeid"] == 1)
                    {
                        var rManager = DependencyConfig.Resolve<IReminderManager>();
                        // The task gets a fresh request that carries only the caller's Identity,
                        // not the original request's Transaction.
                        ActionRequest requestNew = new();
                        requestNew.Identity = request.Identity;
                        // A local copy of the primary key is captured by the task lambda together
                        // with BranchId.
                        var dcid = defaultPKValue;
                        await rManager.RunUnibaseTaskAsync(requestNew, "Serial Number Genaration",
                            async () => await GenerateSerialNoAsync(requestNew, BranchId, dcid));
                        FormActionResponse obj = new()
                        {
                            Obj = null,
                            PkValue = defaultPKValue
                        };

                        return ActionResponse<FormActionResponse>.CreateSuccessResponse("You will get notification once serial numbers generated", obj);
                    }
                }
            }

            var formActionResponse = new FormActionResponse()
            {
                Obj = null,
                PkValue = defaultPKValue
            };
            return ActionResponse<FormActionResponse>.CreateSuccessResponse("", formActionResponse);
        }

        /// <summary>
        /// Task body: the manager generates serial numbers for the given branch and record. Its
        /// response's code and message are carried over on error.
        /// </summary>
        public async Task<ActionResponse<ExpandoObject>> GenerateSerialNoAsync(ActionRequest request,long BranchId, long DcId)
        {
            var welviviaManager = DependencyConfig.Resolve<IWelviviaManager>();
            var generated = await welviviaManager.HyperfuisonGenerateSerialNosAsync(request, BranchId, DcId);
            // Only an Error status becomes an error response. Any other status yields the success
            // notice with a null payload.
            if (generated.Status == ResponseStatus.Error)
                return ActionResponse<ExpandoObject>.CreateErrorResponse(generated.Code, generated.Message);

            return ActionResponse<ExpandoObject>.CreateSuccessResponse("You will get notification once serial numbers generated", null);
        }
    }
}
