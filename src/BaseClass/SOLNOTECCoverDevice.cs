/*
 * The bases of moving and switching devices: a cover with its category, position and motion, a
 * relay with its open or closed state, and a list of buttons. The set methods are overridden by
 * the device classes that write to the hub.
 */
namespace SOLNOTEC.BaseClass
{
	/** SOLNOTECCoverDevice ***********************************************************/
	/// <summary>
	/// base: cover
	/// </summary>
	public class SOLNOTECCoverDevice : SOLNOTECBaseDevice
	{
		public SOLNOTECCoverCat Category { get; set; }
		public bool hasPosition { get; set; }
		public bool hasStop { get; set; }
		public bool hasTilt { get; set; }
		public SOLNOTECMoveState state { get; set; } = SOLNOTECMoveState.stopped;
		/// <summary>
		/// From 0.0, closed, to 1.0, open.
		/// </summary>
		public double position { get; set; }

		public virtual void setOpen() { }
		public virtual void setClose() { }
		public virtual void setStop() { }
		public virtual void setPosition(double value) { }
	}

	/** SOLNOTECRelayDevice ***********************************************************/
	/// <summary>
	/// base: relay
	/// </summary>
	public class SOLNOTECRelayDevice : SOLNOTECBaseDevice
	{
		public SOLNOTECMoveState state { get; set; } = SOLNOTECMoveState.open;

		public virtual void setOpen() { }
		public virtual void setClose() { }
	}

	/** SOLNOTECListButtonsDevice *****************************************************/
	/// <summary>
	/// base: a list of buttons
	/// </summary>
	public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
	{
		public virtual void setPress(int index, string[] values) { }
	}
}
