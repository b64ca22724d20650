/*
 * Holds the integer codes the module uses for currencies, firewall rules, IP, machine and server
 * states, machine and storage kinds, and billing tenures. Each member has an explicit value, so
 * reordering members does not change the numbers stored or compared.
 */
namespace Welvivia.Enums
{
	public enum CurrencyType
	{
		INR = 1,
		USD = 2
	}

	public enum FirewallRuleType
	{
		InBound = 1,
		OutBound = 2
	}

	public enum IPStatus
	{
		/// <summary>
		/// IP statuses start at 5, not 1, so code comparing stored ints must use these exact
		/// values.
		/// </summary>
		Available = 5,
		Assigned = 6
	}

	public enum MachineStatus
	{
		Create = 1,
		Configure = 2,
		PreStart = 3,
		Start = 4,
		PreStop = 5,
		Stop = 6,
		Reboot = 7,
		Reinstall = 8,
		PreDelete = 9,
		Delete = 10,
		Failed = 11,
		OnHold = 12
	}

	public enum MachineType
	{
		Machine = 1,
		BareMetal = 2
	}

	public enum ServerStatus
	{
		/// <summary>
		/// These share names with MachineStatus but not numbers: Start is 1 here and 4 there, so a
		/// value cannot be cast from one enum to the other.
		/// </summary>
		Start = 1,
		Stop = 2,
		Reboot = 3,
		Critical = 4,
		Delete = 5,
		Create = 6,
		Configure = 7,
		Online = 8,
		Offline = 9
	}
	
	internal enum ServerType
	{
		node = 1
	}

	public enum StorageTypes
	{
		SSD = 1,
		NVME = 2,
		DDR3 = 3,
		DDR4 = 4,
		DDR5 = 5
	}

	public enum TenureType
	{
		Monthly = 1,
		Quarterly = 2,
		Halfyearly = 3,
		Annually = 4
	}
}
