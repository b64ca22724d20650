/*
 * Maps one OS image row from its table without any joins, naming each column with the full table
 * name rather than an alias. GetDefaultSort orders by OperatingSystemId ascending.
 */
using System;
using Newtonsoft.Json;
using Unibase.Platform.Data;

namespace Welvivia.Infos
{
	/// <summary>
	/// An installable OS image. This type shadows System.OperatingSystem, which is why
	/// IWelviviaManager aliases it explicitly.
	/// </summary>
	public class OperatingSystem : BaseInfo, IInfo
	{
		/// <summary>
		/// Property names only the id and name, a subset of the columns GetQuery reads.
		/// </summary>
		public enum Property
		{
			OperatingSystemId,
			OperatingSystemName
		}

		public long OperatingSystemId { get; set; }

		public string OperatingSystemName { get; set; }

		public string OSFileName { get; set; }

		public string OsIconPath { get; set; }

		public int NumberOfBits { get; set; }

		public string OsType { get; set; }

		public string GroupName { get; set; }

		public decimal ImageSize { get; set; }

		[JsonIgnore]
		public string __TableName => "bizgazewelvivia_operatingsystems";

		public Unibase.Data.Sorting.SortList GetDefaultSort()
		{
			var list = new Unibase.Data.Sorting.SortList();
			list.Add(new Unibase.Data.Sorting.Sort("OperatingSystemId", Unibase.Data.Enums.SortOrder.Ascending));
			return list;
		}

		public override Unibase.Data.Sql.Select GetQuery()
		{
			// Selects exactly one column for each of the eight public properties, so a single
			// table fills the whole object.
			string[] Properties = new string[] {
				"bizgazewelvivia_operatingsystems.operatingsystemid", 
				"bizgazewelvivia_operatingsystems.operatingsystemname", 
				"bizgazewelvivia_operatingsystems.osfilename", 
				"bizgazewelvivia_operatingsystems.osiconpath",
				"bizgazewelvivia_operatingsystems.numberofbits",
				"bizgazewelvivia_operatingsystems.ostype",
				"bizgazewelvivia_operatingsystems.imagesize",
				"bizgazewelvivia_operatingsystems.groupname"
			};

			return new Unibase.Data.Sql.Select("bizgazewelvivia_operatingsystems").Columns(Properties);
		}
	}
}
