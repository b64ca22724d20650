// Stand-in for the host platform: registers the stand-in's own managers in the container.
using Unibase.Dependency;

namespace Unibase.Platform.Host
{
    public static class StandIns
    {
        public static void Register(UnibaseContainer c)
        {
            c.RegisterType<Forms.Managers.IFormManager, Forms.Managers.FormManager>();
            c.RegisterType<Forms.Managers.IFollowerManager, Forms.Managers.FollowerManager>();
            c.RegisterType<Forms.Managers.ITagManager, Forms.Managers.TagManager>();
            c.RegisterType<Apps.Managers.IAppManager, Apps.Managers.AppManager>();
            c.RegisterType<Apps.Managers.IStageManager, Apps.Managers.StageManager>();
            c.RegisterType<Series.Managers.ISeriesManager, Series.Managers.SeriesManager>();
            c.RegisterType<Reminders.Managers.IReminderManager, Reminders.Managers.ReminderManager>();
            c.RegisterType<Integrations.Managers.IIntegratorManager, Integrations.Managers.IntegratorManager>();
            c.RegisterType<Common.Managers.ICommonManager, Common.Managers.CommonManager>();
            c.RegisterType<Common.Managers.IAuditManager, Common.Managers.CommonManager>();
            c.RegisterType<Common.Managers.IUserManager, Common.Managers.UserManager>();
            c.RegisterType<Membership.Managers.IMembershipManager, Membership.Managers.MembershipManager>();
            c.RegisterType<Membership.Managers.IIdentityManager, Membership.Managers.MembershipManager>();
            c.RegisterType<Templates.Managers.ITemplateManager, Templates.Managers.TemplateManager>();
            c.RegisterType<Unibase.Core.Helpers.IFileHelper, Unibase.Core.Helpers.LocalFileHelper>();
            c.RegisterType<Bizgaze.CRM.Companies.Managers.ICompanyManager, Bizgaze.CRM.Companies.Managers.CompanyManager>();
            c.RegisterType<Bizgaze.CRM.Contacts.Managers.IContactManager, Bizgaze.CRM.Contacts.Managers.ContactManager>();
            c.RegisterType<Bizgaze.CRM.Contacts.Managers.IAddressManager, Bizgaze.CRM.Contacts.Managers.ContactManager>();
            c.RegisterType<Bizgaze.CRM.Contacts.Managers.IOrganizationManager, Bizgaze.CRM.Contacts.Managers.ContactManager>();
            c.RegisterType<Bizgaze.Transact.Inventory.Managers.IItemManager, Bizgaze.Transact.Inventory.Managers.ItemManager>();
            c.RegisterType<Bizgaze.Transact.Inventory.Managers.IDcManager, Bizgaze.Transact.Inventory.Managers.ItemManager>();
            c.RegisterType<Bizgaze.Transact.Taxes.Managers.ITaxManager, Bizgaze.Transact.Taxes.Managers.TaxManager>();
            c.RegisterType<Bizgaze.Transact.PriceLists.Managers.IPriceListManager, Bizgaze.Transact.PriceLists.Managers.PriceListManager>();
            c.RegisterType<Bizgaze.Transact.Orders.Managers.IOrderManager, Bizgaze.Transact.Orders.Managers.OrderManager>();
            c.RegisterType<Bizgaze.Transact.Invoices.Managers.IInvoiceManager, Bizgaze.Transact.Invoices.Managers.InvoiceManager>();
            c.RegisterType<Bizgaze.Transact.Wallets.Managers.IWalletManager, Bizgaze.Transact.Wallets.Managers.WalletManager>();
            c.RegisterType<Bizgaze.Transact.Automation.Managers.IRuleManager, Bizgaze.Transact.Automation.Managers.RuleManager>();
            c.RegisterType<Bizgaze.Support.Managers.ISupportManager, Bizgaze.Support.Managers.SupportManager>();
            c.RegisterType<Unibase.Data.IDbContext, Managers.DbContext>();
            c.RegisterType<Apps.Managers.IStateCategoryManager, Apps.Managers.StageManager>();
        }
    }
}
