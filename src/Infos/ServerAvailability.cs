/*
 * Holds availability figures per item, server and location, but GetQuery reads only itemid from
 * the item availability table. The other properties stay at their defaults on rows it returns.
 */
using System;
using Newtonsoft.Json;
using Unibase.Platform.Data;

namespace Welvivia.Infos
{
	public class ServerAvailability: BaseInfo, IInfo
	{
		public enum Property
		{
			ItemId,
		}

		public long ServerId { get; set; }

		public long ItemId { get; set; }

		public long Blocks { get; set; }

		public long BareMetals { get; set; }

		public string LocationName { get; set; }

		public long BranchId { get; set; }

		public string ModelNo { get; set; }

		public bool IsVM { get; set; }

		/// <summary>
		/// __TableName names the items table, while GetQuery reads the item availability table, so
		/// the two point at different tables.
		/// </summary>
		[JsonIgnore]
		public string __TableName => "bizgazetransact_items";

		public Unibase.Data.Sorting.SortList GetDefaultSort()
		{
			var list = new Unibase.Data.Sorting.SortList();
			list.Add(new Unibase.Data.Sorting.Sort("ItemId", Unibase.Data.Enums.SortOrder.Ascending));
			return list;
		}

		public override Unibase.Data.Sql.Select GetQuery()
		{
			string[] Properties = new string[] {
				"bizgazetransact_itemavailability.itemid"
			};

			return new Unibase.Data.Sql.Select("bizgazetransact_itemavailability").Columns(Properties);
		}
	}
}
