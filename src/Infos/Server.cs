/*
 * Maps one physical host row from the servers table: its capacity in cores, RAM and storage, the
 * access fields stored with it, and links to an item and an installed app. GetQuery reads the
 * table alone with fully qualified column names, and GetDefaultSort orders by ServerId ascending.
 * Machine joins this table on serverid to pick up host name, server name and ILO.
 */
using System;
using Newtonsoft.Json;
using Unibase.Platform.Data;

namespace Welvivia.Infos
{
	public class Server : BaseInfo, IInfo
	{
		public enum Property
		{
			ServerId,
			ServerName,
			AvailCores,
			AllottedCores,
			NumberOfCores,
			Ram,
			HostName,
			ILO,
			ItemId,
			UserName,
			Password,
			FormFactor,
			Storage
		}

		public long ServerId { get; set; }

		public string ServerName { get; set; }

		public string MacAddress { get; set; }

		public string ILO { get; set; }

		/// <summary>
		/// AvailCores is int while AllottedCores and NumberOfCores are long, so arithmetic that
		/// mixes them is carried out as long.
		/// </summary>
		public int AvailCores { get; set; }

		public long AllottedCores { get; set; }

		public long NumberOfCores { get; set; }

		public long InstalledAppId { get; set; }

		public long ItemId { get; set; }

		public string HostName { get; set; }

		public string UserName { get; set; }

		public string Password { get; set; }

		public string FormFactor { get; set; }

		/// <summary>
		/// RAM and Storage are decimal here but long on Machine, so moving a value from here to
		/// there needs an explicit cast.
		/// </summary>
		public decimal RAM { get; set; }

		public decimal Storage { get; set; }

		public long FirewallId { get; set; }

		[JsonIgnore]
		public string __TableName => "bizgazewelvivia_servers";

		public Unibase.Data.Sorting.SortList GetDefaultSort()
		{
			var list = new Unibase.Data.Sorting.SortList();
			list.Add(new Unibase.Data.Sorting.Sort("ServerId", Unibase.Data.Enums.SortOrder.Ascending));
			return list;
		}

		public override Unibase.Data.Sql.Select GetQuery()
		{
			// Covers every one of the sixteen properties; the Property enum omits MacAddress,
			// InstalledAppId and FirewallId.
			string[] Properties = new string[] {
				"bizgazewelvivia_servers.serverid",
				"bizgazewelvivia_servers.servername",
				"bizgazewelvivia_servers.macaddress",
				"bizgazewelvivia_servers.availcores",
				"bizgazewelvivia_servers.allottedcores",
				"bizgazewelvivia_servers.numberofcores",
				"bizgazewelvivia_servers.formfactor",
				"bizgazewelvivia_servers.ilo",
				"bizgazewelvivia_servers.username",
				"bizgazewelvivia_servers.password",
				"bizgazewelvivia_servers.hostname",
				"bizgazewelvivia_servers.ram",
				"bizgazewelvivia_servers.storage",
				"bizgazewelvivia_servers.itemid",
				"bizgazewelvivia_servers.installedappid",
				"bizgazewelvivia_servers.firewallid"
			};

			return new Unibase.Data.Sql.Select("bizgazewelvivia_servers").Columns(Properties);
		}
	}
}
