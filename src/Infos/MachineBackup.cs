/*
 * Lists machine backups together with where each machine lives. GetQuery reads the backups table
 * (alias mb) and left-joins the machine and then its server, adding branch, server id and host
 * name. GetDefaultSort orders by MachineBackupId ascending.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Unibase.Platform.Data;

namespace Welvivia.Infos
{
	public class MachineBackup : BaseInfo, IInfo
	{
		public enum Property
		{
			MachineBackupId,
			ProcessId,
			MachineId
		}

		public long MachineBackupId { get; set; }

		public long MachineId { get; set; }

		public DateTime BackupDate { get; set; }

		public string BackupFileName { get; set; }

		public string ProcessId { get; set; }

		public long BranchId { get; set; }

		public string HostName { get; set; }

		public long ServerId { get; set; }

		/// <summary>
		/// GetQuery has no column for BackupFile, so rows read through it leave this at its
		/// default.
		/// </summary>
		public List<Array> BackupFile { get; set; }

		[JsonIgnore]
		public string __TableName => "bizgazewelvivia_machinebackups";

		public Unibase.Data.Sorting.SortList GetDefaultSort()
		{
			var list = new Unibase.Data.Sorting.SortList();
			list.Add(new Unibase.Data.Sorting.Sort("MachineBackupId", Unibase.Data.Enums.SortOrder.Ascending));
			return list;
		}

		public override Unibase.Data.Sql.Select GetQuery()
		{
			string[] Properties = new string[] {
				"mb.MachineBackupId",
				"mb.MachineId",
				"mb.BackupDate",
				"mb.BackupFileName",
				"mb.ProcessId",
				"m.branchid",
				"s.hostname",
				"m.serverid"
			};

			// The server join matches on m.serverid, so it depends on the machine join before it.
			// A backup whose machine row is missing gets null branch, server and host columns.
			return new Unibase.Data.Sql.Select("bizgazewelvivia_machinebackups mb").
				LeftOuterJoin("bizgazewelvivia_machines m", Unibase.Data.Expressions.Exp.EqColumns("mb.machineid", "m.machineid")).
				LeftOuterJoin("bizgazewelvivia_servers s", Unibase.Data.Expressions.Exp.EqColumns("m.serverid", "s.serverid")).
				Columns(Properties);
		}
	}
}
