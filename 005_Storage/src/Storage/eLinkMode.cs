namespace TELTANEX.VALRIBEX.Storage
{
	/// <summary>
	/// Defines the different linking modes of the DP Amp
	/// </summary>
	public enum eLinkMode : byte
	{
		/// <summary>
		/// Values run from 0 in declaration order, making VoidLink 4.
		/// </summary>
		Fixed = 0,
		Relative,
		Ganged,
		InputSumming,

		/// <summary>
		/// No link: the placeholder ChannelSV that is not written to a channel's XML.
		/// </summary>
		VoidLink
	}
}
