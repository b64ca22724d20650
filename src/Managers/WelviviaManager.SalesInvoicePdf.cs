/*
 * Returns a rendered PDF for a sales invoice after checking that the invoice exists. The invoice
 * lookup and the template rendering run one after the other: a missing invoice or a failed render
 * ends the call with a "404" error response. Otherwise the rendered result is passed back
 * unchanged as the success payload.
 */
using System;
using System.Threading.Tasks;
using Unibase.Platform.Data;
using Unibase.Platform.DataSources.Attributes;
using Unibase.Platform.Managers;
using Bizgaze.Transact.Invoices.Managers;
using Bizgaze.Transact.Invoices.Infos;
using Unibase.Platform.Templates.Managers;

namespace Welvivia.Managers
{
    internal partial class WelviviaManager
    {
        /// <summary>
        /// <para>Sales Invoice Get Template PDF.</para>
        /// </summary>
        /// <param name="request">The <see cref="ActionRequest"/> object with apikey, appname and message.</param>
        /// <param name="InvoiceId">sales invoice id</param>
        /// <param name="PrintProviderUniqueKey">Pdf Provider Name</param>
        /// <returns>It returns ActionResponse as response.</returns>
        [ActionMethod(
        AppName = "hireserver",
        PackageName = "welvivia",
        ModuleName = "machines",
        UniqueName = "bizgaze_welvivia_generate_salesinvoice_template_pdf",
        ApiName = "Welvivia Sales Invoice Generate Template Pdf",
        MethodName = "welviviasalesinvoicetemplatepdf",
        Description = "To generate sales invoice template pdf",
        ParamName1 = "invoiceid",
        ParamName2 = "printprovideruniquekey")]
        public async Task<ActionResponse> WelviviaSalesInvoiceTemplatePdfAsync(ActionRequest request,
            long InvoiceId, string PrintProviderUniqueKey)
        {
            // The select request carries the caller's identity and context from the action request
            // into the invoice lookup.
            SelectRequest sRequest = SelectRequest.FromRequest(request);
            var invoiceInfo = await _invoiceManager.GetInvoiceAsync(sRequest, InvoiceId);
            // The invoice is loaded only to confirm it exists. A null result returns the invoice
            // manager's own message under code "404", and no template is rendered.
            if (invoiceInfo.Result == null)
            {
                return ActionResponse.CreateErrorResponse("404", invoiceInfo.Message);
            }
            else
            {
                // The template manager is resolved from the dependency container on each call. It
                // renders the template chosen by PrintProviderUniqueKey for this invoice id, so an
                // unknown provider key surfaces here as a failed response rather than an exception
                // from this method.
                var template = await Unibase.Dependency.DependencyConfig.Resolve<ITemplateManager>().GenerateTemplatePDFAsync(request, PrintProviderUniqueKey, InvoiceId);
                if (template.Status == ResponseStatus.Failure)
                {
                    // A rendering failure is also reported as "404", carrying the template
                    // manager's message.
                    return ActionResponse.CreateErrorResponse("404", template.Message);
                }
                else
                {
                    return ActionResponse.CreateSuccessResponse("200", template.Result);
                }
            }
        }
    }
}
