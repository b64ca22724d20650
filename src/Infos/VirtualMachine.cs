/*
 * Combines a machine's identity with its notification thresholds, shaped like a VM statistics
 * record. GetQuery reads the thresholds table (alias nt) and inner-joins machines and contacts.
 * Lowercase statistics such as status, cpu, mem and maxdisk have no column in the query.
 */
using System;
using Newtonsoft.Json;
using Unibase.Platform.Data;

namespace Welvivia.Infos
{
	public class VirtualMachine : BaseInfo, IInfo
	{
		public enum Property
		{
			vmid,
		}

		public long vmid { get; set; }

		public long BranchId { get; set; }

		public string status { get; set; }

		public double cpu { get; set; }

		public double cpuusage { get; set; }

		public decimal mem { get; set; }

		public decimal disk { get; set; }

		public decimal maxmem { get; set; }

		public decimal maxdisk { get; set; }

		public string type { get; set; }

		public string name { get; set; }

		public decimal diskwrite { get; set; }

		public decimal diskread { get; set; }

		public decimal template { get; set; }

		public decimal uptime { get; set; }

		public decimal netin { get; set; }

		public long contactid { get; set; }

		public string MachineName { get; set; }
		
		/// <summary>
		/// Holds the name of the threshold's contact, which GetQuery aliases as tousername.
		/// </summary>
		public string ToUserName { get; set; }

		/// <summary>
		/// Filled from m.machineid, while vmid is filled from m.vmid.
		/// </summary>
		public long Machineid { get; set; }

		public double netout { get; set; }

		public string node { get; set; }
		

		[JsonIgnore]
		public string __TableName => "bizgazewelvivia_notificationthresholds";

		public Unibase.Data.Sorting.SortList GetDefaultSort()
		{
			var list = new Unibase.Data.Sorting.SortList();
			list.Add(new Unibase.Data.Sorting.Sort("VMID", Unibase.Data.Enums.SortOrder.Ascending));
			return list;
		}

		public override Unibase.Data.Sql.Select GetQuery()
		{
			// Threshold columns are renamed onto the statistics properties: diskiorate to
			// diskread, transferquota to diskwrite, incomingtraffic to netin and outboundtraffic
			// to netout.
			string[] Properties = new string[] {
				"m.vmid",
				"m.machinename",
				"m.tenantid",
				"m.machineid",
				"nt.cpuusage",
				"nt.contactid",
				"m.versionguid",
				"c.contactname as tousername",
				"diskiorate as diskread",
				"transferquota as diskwrite",
				"incomingtraffic as netin",
				"outboundtraffic as netout"
			};

			// Because both joins are inner joins, a threshold is dropped when its machine or its
			// contact row is missing.
			return new Unibase.Data.Sql.Select("bizgazewelvivia_notificationthresholds nt").Columns(Properties).
				InnerJoin("  bizgazewelvivia_machines m", Unibase.Data.Expressions.Exp.EqColumns("m.machineid", "nt.machineid")).
				InnerJoin("bizgazecrm_contacts c", Unibase.Data.Expressions.Exp.EqColumns("c.contactid", "nt.contactid"));
		}
	}
}
