/*
 * The partial WelviviaManager builds one select request that ORs four equality matches on a form's
 * name, sends it through HEM.ExecReqRespAsync as a FormsSelect request, and copies the typed reply
 * into a plain ActionResponse. The incoming ActionRequest is never read, and failures are logged
 * through MessageLog before returning.
 */
using Welvivia.Requests;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using Unibase.Platform.Data;
using Unibase.Platform.Forms.Infos;
using Unibase.Platform.Forms.Requests;
using Unibase.Platform.Managers;

namespace Welvivia.Managers
{
    internal partial class WelviviaManager : BaseManager, IWelviviaManager
    {
        /// <summary>
        /// Looks up the forms named serversuptimelog, welviviadatalog, frontendlog and
        /// serversperfmetriclog. On any exception it returns null instead of a response, so callers
        /// must check for null.
        /// </summary>
        public async Task<ActionResponse> GetLogFormsAsync(ActionRequest request)
        {
            try
            {
                // Only Criterias is set here, so no paging or sort order is given with this
                // request.
                var formsRequest = new SelectRequest
                {
                    Criterias = new()
                    {
                        new()
                        {
                            // The outer criterion has no key of its own; its Value holds the
                            // nested conditions, and Or joins them, so a form named frontendlog
                            // matches through the third condition alone.
                            Operator = Operator.Or,
                            Value = new()
                            {
                                new()
                                {
                                    // Each inner condition compares the "name" key with Eq, so
                                    // adding another log form means adding one more entry of this
                                    // same shape.
                                    Key = "name",
                                    Operator = Operator.Eq,
                                    Value = new()
                                    {
                                        Value = "serversuptimelog"
                                    }
                                },
                                new()
                                {
                                    Key = "name",
                                    Operator = Operator.Eq,
                                    Value = new()
                                    {
                                        Value = "welviviadatalog"
                                    }
                                },
                                new()
                                {
                                    Key = "name",
                                    Operator = Operator.Eq,
                                    Value = new()
                                    {
                                        Value = "frontendlog"
                                    }
                                },
                                new()
                                {
                                    Key = "name",
                                    Operator = Operator.Eq,
                                    Value = new()
                                    {
                                        Value = "serversperfmetriclog"
                                    }
                                }
                            }
                        }
                    }
                };
                // The reply is requested as SelectResponse<Form>, so its Result holds the matched
                // forms.
                var response = await HEM.ExecReqRespAsync<SelectResponse<Form>>(RequestType.FormsSelect, formsRequest);
                // Only Status, Message and Result are carried over, and Result is passed on as the
                // same object.
                return new ActionResponse { Status = response.Status, Message = response.Message, Result = response.Result };
            }
            catch (Exception ex)
            {
                // Only ex.Message goes into the log text, so the stack trace and inner exceptions
                // are not recorded.
                string message = "The Exception is " + ex.Message;
                MessageLog("WelviviaManager -> InsertMultiServerData", ref message);
                return null;
            }
        }
    }
}
