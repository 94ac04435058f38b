using System;

namespace TELTANEX.VALRIBEX.Storage
{
	/// <summary>
	/// Attribute to indicate that this node can use the SVSetPercent function to power up to a desired level,
	/// typically used to put a node into a master or base power state other than just On or Off (Power Up or Active Standby)
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public sealed class SupportsSVSetPercent : Attribute
	{
		/// <summary>
		/// Construct a new Instance of the SupportsSVSetPercent Attribute
		/// </summary>
		public SupportsSVSetPercent()
		{}
	}
}
