/*
 * Maps one row of the private IP pool table to an info object. GetQuery selects the row's columns
 * under the alias ip, GetDefaultSort orders by IPPoolId ascending, and __TableName holds the table
 * name while JsonIgnore keeps it out of serialized output.
 */
using System;
using Newtonsoft.Json;
using Unibase.Platform.Data;

namespace Welvivia.Infos
{
	public class IPPool : BaseInfo, IInfo
	{
		public enum Property
		{
			IPPoolId,
			PrivateIp,
			PublicIp,
			IpStatus,
			UserId,
			MachineId,
			BranchId
		}

		public long IPPoolId { get; set; }

		public string PrivateIp { get; set; }

		public string PublicIp { get; set; }

		/// <summary>
		/// GetQuery selects no column for MachineName or UserName, so rows read through it leave
		/// both at their default.
		/// </summary>
		public string MachineName { get; set; }

		public string UserName { get; set; }

		public long MachineId { get; set; }

		public long UserId { get; set; }

		public long BranchId { get; set; }

		public int IpStatus { get; set; }

		[JsonIgnore]
		public string __TableName => "bizgazewelvivia_ippool";

		public Unibase.Data.Sorting.SortList GetDefaultSort()
		{
			var list = new Unibase.Data.Sorting.SortList();
			list.Add(new Unibase.Data.Sorting.Sort("IPPoolId", Unibase.Data.Enums.SortOrder.Ascending));
			return list;
		}

		public override Unibase.Data.Sql.Select GetQuery()
		{
			string[] Properties = new string[] {
				"ip.ippoolid",
				"ip.privateip",
				"ip.publicip",
				"ip.userid",
				"ip.machineid",
				"ip.versionguid",
				"ip.statusid",
				"ip.branchid",
				"ip.ipstatus"
			};

			return new Unibase.Data.Sql.Select("bizgazewelvivia_ippool ip").Columns(Properties);
		}
	}
}
