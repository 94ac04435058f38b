namespace TELTANEX.VALRIBEX.Storage
{
	/// <summary>
	/// Identifies the channel input/output types
	/// </summary>
	public enum eChannelType : byte
	{
		Input = 0,
		/// <summary>
		/// Output and EQ get 1 and 2 by position, so inserting a member before them shifts their
		/// values.
		/// </summary>
		Output,
		EQ,
		MediaInput = 3,
		MediaOutput = 4
	}

	/// <summary>
	/// Identifies the channel state variable type
	/// </summary>
	public enum eChannelSvType : byte
	{
		Gain = 0,
		/// <summary>
		/// All values after Gain are positional (Meter is 1 through EQ at 8), so reordering changes
		/// them.
		/// </summary>
		Meter,
		Mute,
		Solo,
		Delay,
		AC,
		Load,
		Thermal,
		EQ
	}
}
