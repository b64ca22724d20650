/*
 * Maps one row of the public IP table (alias ip), the rows IWelviviaManager returns when picking
 * or looking up a public address. It has the same shape as IPPool but no private address, and
 * GetDefaultSort orders by PublicIpId ascending.
 */
using System;
using Newtonsoft.Json;
using Unibase.Platform.Data;

namespace Welvivia.Infos
{
	public class PublicIP : BaseInfo, IInfo
	{
		public enum Property
		{
			PublicIpId,
			PublicIp,
			IpStatus,
			UserId,
			MachineId,
			BranchId
		}

		public long PublicIpId { get; set; }

		public string PublicIp { get; set; }

		/// <summary>
		/// GetQuery has no column for MachineName or UserName, so both stay unset on rows it reads.
		/// </summary>
		public string MachineName { get; set; }

		public string UserName { get; set; }

		public long MachineId { get; set; }

		public long UserId { get; set; }

		public long BranchId { get; set; }

		public int IpStatus { get; set; }

		[JsonIgnore]
		public string __TableName => "bizgazewelvivia_publicips";

		public Unibase.Data.Sorting.SortList GetDefaultSort()
		{
			var list = new Unibase.Data.Sorting.SortList();
			list.Add(new Unibase.Data.Sorting.Sort("PublicIpId", Unibase.Data.Enums.SortOrder.Ascending));
			return list;
		}

		public override Unibase.Data.Sql.Select GetQuery()
		{
			string[] Properties = new string[] {
				"ip.publicipid",
				"ip.publicip",
				"ip.userid",
				"ip.machineid",
				"ip.versionguid",
				"ip.statusid",
				"ip.branchid",
				"ip.ipstatus"
			};

			// The alias ip is local to this query; Machine joins the same table under pip.
			return new Unibase.Data.Sql.Select("bizgazewelvivia_publicips ip").Columns(Properties);
		}
	}
}
