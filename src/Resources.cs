/*
 * Holds the UniqueKey values that identify this module's action providers, apps and integration
 * provider to the Unibase platform. Each key is built from the shared KeyParameters values
 * (company, service module type, module and app name), plus a UniqueType and a final name string.
 * Keys of the same type therefore differ only by that final string, and for apps also by the app
 * name passed in. Other classes read these static fields directly; MarketPlacePostActionProvider's
 * UniqueId, for example, comes from one of them. The fields are initialized when their nested
 * class is first used.
 */
using Unibase.Platform.Keys;

namespace Welvivia
{
    public class Resources
    {
        public Resources()
        {
            
        }

        /// <summary>
        /// KeyParameters is private to Resources, so its values reach other code only inside the
        /// keys built below. Changing one field here changes every key that uses it.
        /// </summary>
        static class KeyParameters
        {
            public static string Company = "Bizgaze";
            public static ModuleType ModuleType = ModuleType.Service;
            public static string Module = "Actions";
            public static string App = "Actions";
        }

        /// <summary>
        /// All action-provider keys share app "Actions" and UniqueType.ActionProvider. The final
        /// string passed in, not the field name, is what makes each key distinct.
        /// </summary>
        public static class ActionProviders
        {
            public static UniqueKey Server_Availability = new UniqueKey(KeyParameters.Company, KeyParameters.ModuleType, KeyParameters.Module, KeyParameters.App, UniqueType.ActionProvider, "Welvivia_Server_Availability");
            public static UniqueKey CreateMachine_PreAction = new UniqueKey(KeyParameters.Company, KeyParameters.ModuleType, KeyParameters.Module, KeyParameters.App, UniqueType.ActionProvider, "Welvivia_CreateMachine_PreAction");
            public static UniqueKey CreateMachine_PostAction = new UniqueKey(KeyParameters.Company, KeyParameters.ModuleType, KeyParameters.Module, KeyParameters.App, UniqueType.ActionProvider, "Welvivia_CreateMachine_PostAction");
            /// <summary>
            /// CreateMachine_PreAction and CreateMachine_PreAction_Welvivia pass different final
            /// names, so they are two separate keys even though their field names are close.
            /// </summary>
            public static UniqueKey CreateMachine_PreAction_Welvivia = new UniqueKey(KeyParameters.Company, KeyParameters.ModuleType, KeyParameters.Module, KeyParameters.App, UniqueType.ActionProvider, "CreateMachine_PreAction_Welvivia");

            public static UniqueKey WelviviaCustomerPreActionProvider = new UniqueKey(KeyParameters.Company, KeyParameters.ModuleType, KeyParameters.Module, KeyParameters.App, UniqueType.ActionProvider, "WelviviaCustomerPreActionProvider");
            public static UniqueKey WelviviaCustomerPostActionProvider = new UniqueKey(KeyParameters.Company, KeyParameters.ModuleType, KeyParameters.Module, KeyParameters.App, UniqueType.ActionProvider, "WelviviaCustomerPostActionProvider");

            public static UniqueKey WelviviaSupportPostActionProvider = new UniqueKey(KeyParameters.Company, KeyParameters.ModuleType, KeyParameters.Module, KeyParameters.App, UniqueType.ActionProvider, "WelviviaSupportPostActionProvider");
            public static UniqueKey WelviviaSupportPreActionProvider = new UniqueKey(KeyParameters.Company, KeyParameters.ModuleType, KeyParameters.Module, KeyParameters.App, UniqueType.ActionProvider, "WelviviaSupportPreActionProvider");

            public static UniqueKey Welvivia_GenerateSerialNumbers_PostActionProvider = new UniqueKey(KeyParameters.Company, KeyParameters.ModuleType, KeyParameters.Module, KeyParameters.App, UniqueType.ActionProvider, "Welvivia_GenerateSerialNmbers_PostActionProvider");

            public static UniqueKey FirewallGroupsPostActionProvider = new UniqueKey(KeyParameters.Company, KeyParameters.ModuleType, KeyParameters.Module, KeyParameters.App, UniqueType.ActionProvider, "FirewallGroupsPostActionProvider");
            public static UniqueKey WelviviaMarketPlacePostActionProvider = new UniqueKey(KeyParameters.Company, KeyParameters.ModuleType, KeyParameters.Module, KeyParameters.App, UniqueType.ActionProvider, "WelviviaMarketPlacePostActionProvider");
            public static UniqueKey CheckIPAddress_PreAction = new UniqueKey(KeyParameters.Company, KeyParameters.ModuleType, KeyParameters.Module, KeyParameters.App, UniqueType.ActionProvider, "CheckIPAddress_PreAction");
            public static UniqueKey Firewallrule_PreAction = new UniqueKey(KeyParameters.Company, KeyParameters.ModuleType, KeyParameters.Module, KeyParameters.App, UniqueType.ActionProvider, "Firewallrule_PreAction");
            public static UniqueKey CRMUpdateContactMailNoActionProvider = new UniqueKey(KeyParameters.Company, KeyParameters.ModuleType, KeyParameters.Module, KeyParameters.App, UniqueType.ActionProvider, "CRMUpdateContactMailNoActionProvider");
            public static UniqueKey StartTicketIssueActionProvider = new UniqueKey(KeyParameters.Company, KeyParameters.ModuleType, KeyParameters.Module, KeyParameters.App, UniqueType.ActionProvider, "StartTicketIssueActionProvider");
            public static UniqueKey StartKnowledgeMappingActionProvider = new UniqueKey(KeyParameters.Company, KeyParameters.ModuleType, KeyParameters.Module, KeyParameters.App, UniqueType.ActionProvider, "StartKnowledgeMappingActionProvider");
        }

        /// <summary>
        /// App is not static and has a public constructor, but its only member is static, so it is
        /// used without an instance. Its key passes "Machines" as the app name instead of
        /// KeyParameters.App.
        /// </summary>
        public class App
        {
            public App()
            {

            }
            public static UniqueKey Machines = new UniqueKey(KeyParameters.Company, KeyParameters.ModuleType, KeyParameters.Module, "Machines", UniqueType.App, "Machines");
        }

        public static class Apps
        {
            /// <summary>
            /// Like Machines, this key passes its own name as the app name and uses UniqueType.App.
            /// </summary>
            public static UniqueKey WelviviaConfiguration = new UniqueKey(KeyParameters.Company, KeyParameters.ModuleType, KeyParameters.Module, "WelviviaConfiguration", UniqueType.App, "WelviviaConfiguration");
        }

        public static class IntegrationProviders
        {
            /// <summary>
            /// This key keeps the shared app name but uses UniqueType.IntegrationProvider, so it
            /// cannot collide with an action-provider key of the same name.
            /// </summary>
            public static UniqueKey CashFreePaymentGateway = new UniqueKey(KeyParameters.Company, KeyParameters.ModuleType, KeyParameters.Module, KeyParameters.App, UniqueType.IntegrationProvider, "CashFreePaymentGateway");
        }
    }
}
