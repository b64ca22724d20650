/*
 * Maps a payment row together with its wallet balance and the payer's currency. GetQuery reads
 * payments (alias p), left-joins user currencies on contactid and inner-joins wallets on walletid.
 * GetDefaultSort orders by PaymentId ascending.
 */
using System;
using Newtonsoft.Json;
using Unibase.Platform.Data;

namespace Welvivia.Infos
{
	public class WelviviaPayment: BaseInfo, IInfo
	{
		public enum Property
		{
			PaymentId,
			ContactId,
			OrderId,
			WalletGroupId,
			WalletId,
			OrderStatus,
			RefOrderId,
			IsAmtAdjusted,
			CurrencyId,
		}

		public long PaymentId { get; set; }

		public long ContactId { get; set; }

		public long OrderId { get; set; }

		/// <summary>
		/// Reads 0 when the contact has no currency row, through the case expression in GetQuery;
		/// CurrencyType codes start at 1, so 0 can only mean no row.
		/// </summary>
		public long CurrencyId { get; set; }

		public long WalletGroupId { get; set; }

		public long WalletId { get; set; }

		public decimal TotalAmount { get; set; }

		public string OrderStatus { get; set; }

		public string RefOrderId { get; set; }

		/// <summary>
		/// Read as a plain string column; nothing in this class parses its contents.
		/// </summary>
		public string MachineObject { get; set; }

		public bool IsAmtAdjusted { get; set; }

		/// <summary>
		/// Comes from the joined wallet row, not from the payment itself.
		/// </summary>
		public decimal WalletValue { get; set; }

		public decimal TotalOrderAmount { get; set; }

		[JsonIgnore]
		public string __TableName => "bizgazewelvivia_payments";

		public override Unibase.Data.Sql.Select GetQuery()
		{
			string[] Properties = new string[] {
				"p.contactid", 
				"p.totalamount",
				"p.orderstatus",
				"p.orderid",
				"p.reforderid",
				"p.paymentid",
				"p.walletgroupid",
				"p.machineobject",
				"p.isamtadjusted",
				"tw.walletvalue",
				"p.walletid",
				"p.totalorderamount",
				"case when uc.currencyid isnull then 0 else uc.currencyid end as currencyid"
			};
			
			// The inner join drops payments with no matching wallet row, while the left join keeps
			// payments whose contact has no currency row. More than one currency row for the same
			// contact would repeat the payment.
			return new Unibase.Data.Sql.Select("bizgazewelvivia_payments p").Columns(Properties).LeftOuterJoin 
			("bizgazewelvivia_usercurrencies uc", Unibase.Data.Expressions.Exp.EqColumns("uc.userid", "p.contactid")).InnerJoin
			("bizgazetransact_wallets tw", Unibase.Data.Expressions.Exp.EqColumns("tw.walletid", "p.walletid"));
		}

		public Unibase.Data.Sorting.SortList GetDefaultSort()
		{
			var list = new Unibase.Data.Sorting.SortList();
			list.Add(new Unibase.Data.Sorting.Sort("PaymentId", Unibase.Data.Enums.SortOrder.Ascending));
			return list;
		}
	}
}
