/*
 * Holds a guest's processor settings and derives figures relative to the host. ReservationOfTotal,
 * LimitOfTotal and ScaleFactor each scale by LogicalProcessors over the host's total logical
 * processors, and return 0 when the host total is 0.
 */
namespace LorreTro.Migration.ManagementModelV2
{
	public sealed class CPU
	{
		private readonly long totalLogicalProcessorsOnHost;

		private CPU()
		{
		}

		public CPU(long logicalProcessors, long totalLogicalProcessorsOnHost) : this()
		{
			LogicalProcessors = logicalProcessors;
			this.totalLogicalProcessorsOnHost = totalLogicalProcessorsOnHost;
		}

		/// <summary>
		/// Copies only the processor count and host total. Reservation, Limit, Weight and both
		/// flags start at their defaults, and a null cpu throws NullReferenceException.
		/// </summary>
		public CPU(CPU cpu) : this(cpu.LogicalProcessors, cpu.totalLogicalProcessorsOnHost)
		{
		}

		public long LogicalProcessors { get; set; }

		public long Reservation { get; set; }
		public long ReservationOfTotal
		{
			get
			{
				if (totalLogicalProcessorsOnHost != 0)
					return (Reservation * LogicalProcessors) / totalLogicalProcessorsOnHost;

				return 0;
			}
		}

		public long Limit { get; set; }
		public long LimitOfTotal
		{
			get
			{
				if (totalLogicalProcessorsOnHost != 0)
					return (Limit * LogicalProcessors) / totalLogicalProcessorsOnHost;

				return 0;
			}
		}

		public int Weight { get; set; }

		public bool LimitProcessorFeatures { get; set; }
		public bool LimitCPUID { get; set; }

		public float ScaleFactor
		{
			get
			{
				if (totalLogicalProcessorsOnHost != 0)
					return LogicalProcessors / (float)totalLogicalProcessorsOnHost;

				return 0f;
			}
		}
	}
}
