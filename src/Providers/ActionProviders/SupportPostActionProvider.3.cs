using Bizgaze.CRM.Contacts.Managers;
using Bizgaze.Support.Infos;
using Bizgaze.Support.Managers;
using Bizgaze.Support.Requests;
using Welvivia.Managers;
using Welvivia.Managers.Media;
using Unibase.Platform.Apps.Managers;
using Unibase.Platform.Data;
using Unibase.Platform.Forms.Infos;
using Unibase.Platform.Forms.Managers;
using Unibase.Platform.Forms.Providers;
using Unibase.Platform.Managers;
using Unibase.Platform.Membership.Infos;
using Unibase.Platform.Membership.Managers;
using Unibase.Platform.Security.Managers;
using Unibase.Platform.Utilities;

namespace Welvivia.Providers.ActionProviders
{
    public partial class SupportPostActionProvider : BaseManager, IFormActionProvider
    {
        
    }
}
