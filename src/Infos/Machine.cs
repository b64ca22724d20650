/*
 * Describes one machine together with facts drawn from related tables. GetQuery starts from the
 * machines table (alias mac) and left-joins servers, contacts, stages, stage status, the private
 * IP pool, public IPs, orders and contact addresses, so a machine still comes back when any of
 * those rows is missing. Many properties therefore hold joined data rather than machine columns,
 * and coalesce or case expressions turn missing joined numbers into 0. GetDefaultSort orders by
 * MachineId ascending.
 */
using System;
using Unibase.Data.Sql;
using Newtonsoft.Json;
using Unibase.Platform.Data;

namespace Welvivia.Infos
{
	public class Machine : BaseInfo, IInfo
	{
		public enum Property
		{
			MachineId,
			MachineName,
			MachineType,
			StageId,
			ProxmoxTaskId,
			IpPoolId,
			WalletId,
			OrderId,
			TenureTypeId,
			CreatedDate,
			BranchId,
			ServerId,
			DeletedDate,
			FirewallGroupId,
			UserId,
			IsBackupEnabled
		}

		public long MachineId { get; set; }

		public string MachineName { get; set; }

		public int NoOfBlocks { get; set; }

		public long VMID { get; set; }

		public long RAM { get; set; }

		public long Storage { get; set; }

		public string UserName { get; set; }

		public string Password { get; set; }

		public string SSHKey { get; set; }

		public long InstalledAppId { get; set; }

		public long ServerId { get; set; }

		public long UserId { get; set; }

		public string ProxmoxTaskId { get; set; }

		public string HostName { get; set; }

		public string ContactName { get; set; }

		public string PrivateIp { get; set; }

		/// <summary>
		/// Comes from the stage status row, reached through the machine's stage, so it is two joins
		/// away from the machine.
		/// </summary>
		public int RefStatusId { get; set; }

		/// <summary>
		/// Reads 0 rather than null when no pool row matches, because GetQuery wraps ipstatus in
		/// coalesce.
		/// </summary>
		public int IpStatus { get; set; }

		public long IpPoolId { get; set; }

		/// <summary>
		/// PublicIpId links to the public IP row joined as pip, while IpPoolId links to the private
		/// pool row joined as ip.
		/// </summary>
		public long PublicIpId { get; set; }

		public long FireWallGroupId { get; set; }

		public long BlockId { get; set; }

		public long ItemId { get; set; }

		public long BranchId { get; set; }

		public int MachineType { get; set; }

		/// <summary>
		/// Both CIDR blocks read 0 when the matching IP row is missing. For example, a machine with
		/// a pool entry but no public IP gets its private block from ip and 0 for the public one.
		/// </summary>
		public decimal PublicCIDRBlock { get; set; }

		public decimal PrivateCIDRBlock { get; set; }

		public long WalletId { get; set; }

		public long OrderId { get; set; }

		public long TenureTypeId { get; set; }

		public DateTime DueDate { get; set; }

		public decimal DueAmount { get; set; }

		/// <summary>
		/// OrderAmount and TaxAmount are 0 when the machine has no order row, through the case
		/// expressions in GetQuery.
		/// </summary>
		public decimal OrderAmount { get; set; }

		public string ILO { get; set; }

		/// <summary>
		/// Filled from mac.operatingsystemid, which GetQuery aliases to osid.
		/// </summary>
		public long OsId { get; set; }

		public long StorageId { get; set; }

		public DateTime CreatedDate { get; set; }

		/// <summary>
		/// BranchName is the alias name of the contact address whose id equals the machine's
		/// branchid.
		/// </summary>
		public string BranchName { get; set; }

		public string ActualStage { get; set; }

		public string ServerName { get; set; }

		public string StageName { get; set; }

		public string PublicIp { get; set; }

		public decimal TaxAmount { get; set; }

		public long MarketPlaceId { get; set; }
		
		public DateTime DeletedDate { get; set; }

		public string PrivateGateWayIp { get; set; }

		public string PublicGateWayIp { get; set; }

		[JsonIgnore]
		public string __TableName => "bizgazewelvivia_machines";
		
		public Unibase.Data.Sorting.SortList GetDefaultSort()
		{
			var list = new Unibase.Data.Sorting.SortList();
			list.Add(new Unibase.Data.Sorting.Sort("MachineId", Unibase.Data.Enums.SortOrder.Ascending));
			return list;
		}

		public override Unibase.Data.Sql.Select GetQuery()
		{
			// Columns that share a name across tables, such as gatewayip and cidrblock in both ip
			// and pip, get distinct aliases, so each one lands in its own property.
			string[] Properties = new string[] {
				"mac.machineid",
				"mac.machinename",
				"mac.statusid",
				"mac.versionguid", 
				"mac.noofblocks",
				"mac.username",
				"mac.password",
				"mac.sshkey",
				"mac.ram",
				"mac.storage",
				"mac.storageid",
				"mac.vmid",
				"mac.itemid",
				"mac.branchid",
				"mac.installedappid",
				"mac.proxmoxtaskid",
				"mac.stageid",
				"mac.serverid",
				"mac.machinetype",
				"mac.userid",
				"mac.blockid",
				"mac.deleteddate",
				"mac.marketplaceid",
				"firewallgroupid",
				"ser.hostname",
				"con.contactname", 
				"stage.stagename",
				"stage.isactive",
				"ip.privateip",
				"ip.gatewayip as privategatewayip",
				"ss.refstatusid",
				" coalesce (ip.ipstatus,0)  as ipstatus",
				"coalesce (ip.ippoolid ,0) as ippoolid",
				"coalesce (ip.cidrblock,0) as privatecidrblock",
				"coalesce (pip.cidrblock,0) as publiccidrblock",
				"mac.walletid",
				"mac.orderid",
				"mac.tenuretypeid",
				"mac.duedate",
				"mac.dueamount",
				"mac.operatingsystemid as osid",
				"ser.ilo",
				"mac.createddate",
				"ca.aliasname as branchname",
				"ser.servername",
				"pip.publicip",
				"mac.publicipid",
				"pip.gatewayip as publicgatewayip",
				"case when o.totalamount isnull then 0 else o.totalamount end as orderamount",
				"case when o.taxamount isnull then 0 else o.taxamount end as taxamount",	
				"mac.isbackupenabled"	
			};

			// Every join is a left outer join. A machine with no server, stage, IP, order or
			// address still yields a row, with those columns null unless coalesced. The stage
			// status join chains off stage rather than mac, and a second matching row in any
			// joined table would repeat the machine.
			return new Select("bizgazewelvivia_machines mac").Columns(Properties).LeftOuterJoin
				("bizgazewelvivia_servers ser", Unibase.Data.Expressions.Exp.EqColumns("ser.serverid", "mac.serverid")).LeftOuterJoin
				("bizgazecrm_contacts con", Unibase.Data.Expressions.Exp.EqColumns("con.contactid", "mac.userid")).LeftOuterJoin
				("unibase_stages stage", Unibase.Data.Expressions.Exp.EqColumns("stage.stageid", "mac.stageid")).LeftOuterJoin
				("unibase_stagestatus ss", Unibase.Data.Expressions.Exp.EqColumns("ss.stagestatusid", "stage.stagestatusid")).LeftOuterJoin
				("bizgazewelvivia_ippool ip", Unibase.Data.Expressions.Exp.EqColumns("ip.ippoolid", "mac.ippoolid")).LeftOuterJoin
				("bizgazewelvivia_publicips pip", Unibase.Data.Expressions.Exp.EqColumns("mac.publicipid", "pip.publicipid")).LeftOuterJoin
				("bizgazetransact_orders o",Unibase.Data.Expressions.Exp.EqColumns("o.orderid","mac.orderid")).LeftOuterJoin
				(" bizgazecrm_contactaddress ca",Unibase.Data.Expressions.Exp.EqColumns("ca.contactaddressid ","mac.branchid"));
		}
	}
}
