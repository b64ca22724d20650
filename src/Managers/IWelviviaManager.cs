/*
 * Declares the asynchronous operations the module's manager offers over these info types. They
 * cover choosing a server, private IP and public IP for a new machine; reading machines, servers,
 * OS images and pool entries by id; pricing, wallet and payment steps for machine orders; stage
 * updates, ISO mounting and autocomplete lookups. Most reads take a SelectRequest and return a
 * SelectResponse, and most changes take an ActionRequest and return an ActionResponse.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Threading.Tasks;
using Welvivia.Infos;
using Unibase.Core.Helpers.AutoComplete;
using Unibase.Platform.Data;
using Unibase.Platform.Managers;
using OperatingSystem = Welvivia.Infos.OperatingSystem;
using Unibase.Helpers.FileHelper.Infos;
using Bizgaze.CRM.Contacts.Infos;
using Bizgaze.Transact.Inventory.Infos;
using Bizgaze.Transact.Wallets.Infos;
using Unibase.Security.Principal;

namespace Welvivia.Managers
{
	public interface IWelviviaManager:IManager
	{
		/// <summary>
		/// Takes the sizing and location inputs together with IsManual and ServerId in one call;
		/// how they are weighed is left to the implementation.
		/// </summary>
		Task<SelectResponse<Server>> PickBestServerAsync(SelectRequest request, int NoOfCores, bool IsBareMetal , long ItemId, long LocationId, bool IsManual, long ServerId);
		Task<SelectResponse<IPPool>> PickAvailableIPAsync(SelectRequest srequest);
		Task<SelectResponse<Machine>> GetMachineAsync(SelectRequest srequest, long MachineId);
		Task<SelectResponse<object>> GetBranchDetailsAsync(SelectRequest sRequest, long BranchId);
		Task<SelectResponse<Server>> GetServerByServerIdAsync(SelectRequest srequest, long ServerId);
		Task<SelectResponse<OperatingSystem>> GetOperatingSystemAsync(SelectRequest srequest, long OSId);
		Task<SelectResponse<IPPool>> GetIPByIPPoolIdAsync(SelectRequest srequest, long IPPoolId);
		Task<ActionResponse<Machine>> ConfigMachineAsync(ActionRequest request, long MachineId);
		/// <summary>
		/// Order data arrives as an ExpandoObject, so its members are only checked at run time, not
		/// by the compiler.
		/// </summary>
		Task<ActionResponse> CreateMachineOrderAsync(ActionRequest request, ExpandoObject Obj);
		Task<long> GetLobByContactAsync(SelectRequest sRequest, long ContactId);
		Task<SelectResponse<DataTable>> GetCurrencyInfoAsync(SelectRequest sRequest, long UserId);
		Task<SelectResponse<DataTable>> GetBlockAsync(SelectRequest sRequest, long BlockId);
		/// <summary>
		/// Both autocomplete lookups take a raw auth token string alongside the request and return
		/// Option lists.
		/// </summary>
		Task<SelectResponse<List<Option>>> ServersAutoCompleteAsync(SelectRequest srequest, string term, string authtoken);
		Task<SelectResponse<List<Option>>> LocationsAutoCompleteAsync(SelectRequest srequest, string term, string authtoken);
		Task<ActionResponse<List<Machine>>> GetVirtualMachinesDataforFilterAsync(ActionRequest request, ExpandoObject obj);
		/// <summary>
		/// Takes an ActionRequest but answers with a SelectResponse that carries a File.
		/// </summary>
		Task<SelectResponse<File>> DownloadDataAsync(ActionRequest request, ExpandoObject obj);
		Task<SelectResponse<PublicIP>> PickAvailablePublicIpAsync(SelectRequest srequest);
		Task<SelectResponse<Wallet>> GetOrCreateWalletByContactIdAndGroupIdAsync(SelectRequest sRequest, long ContactId, long WalletGroupId);
		Task<SelectResponse<decimal>> GetPriceByItemAndCurrencyAndTenureTypeAsync(SelectRequest sRequest, long ContactId, long ItemId, long CurrencyTypeId, long TenureTypeId, long LobId);
		Task<SelectResponse<DataTable>> GetWalletGroupByNameAsync(SelectRequest sRequest, string Name);
		Task<SelectResponse<DataTable>> GetTenureTypeByIdAsync(SelectRequest sRequest, long TenureTypeId);
		Task<SelectResponse<Address>> GetAddressByOrgOrSpocAsync(SelectRequest sRequest, long ContactId);
		/// <summary>
		/// Returns a bare DataTable with no SelectResponse wrapper, unlike most lookups here.
		/// </summary>
		Task<DataTable> GetStorageByIdAsync(SelectRequest sRequest, long StorageId);
		Task<ActionResponse> UpdateWalletAmountAsync(ActionRequest request, ExpandoObject obj);
		Task<ActionResponse> GeneratePaymentLinkAsync(ActionRequest aRequest, ExpandoObject obj);
		Task<ActionResponse> UpdateMachineStageAsync(ActionRequest request, long MachineId, int StatusId);
		Task<ActionResponse> UpdateMachineOrderStageAsync(ActionRequest request, long OrderId, int OrderStatusId);
		Task<ActionResponse> MountIsoAsync(ActionRequest request, long OsId, string ILO, long MachineId);
		Task<SelectResponse<PublicIP>> GetPublicIpByIdAsync(SelectRequest srequest, long PublicIpId);
		Task<ActionResponse> SaveNotificationThresholdAsync(ActionRequest aRequest, ExpandoObject obj);

		Task<ActionResponse<Stock>> HyperfuisonGenerateSerialNosAsync(ActionRequest request, long BranchId,long DcId);
		/// <summary>
		/// Takes no request at all and returns an AppIdentity directly.
		/// </summary>
		Task<AppIdentity> WelviviaGenerateIdentityForParentAnonymousUserAsync();
		/// <summary>
		/// Receives the URL and token as parameters rather than reading them from the request.
		/// </summary>
		Task<SelectResponse<string>> GetFirewallNatIndexAsync(SelectRequest sRequest, string url, string token, long RuleTrackerId);
		Task<SelectResponse<Cluster>> GetClusterByServerIdAsync(SelectRequest sRequest, long ServerId);
	}
}
