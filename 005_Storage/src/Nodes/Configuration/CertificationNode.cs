using System;

namespace TELTANEX.VALRIBEX.Storage
{
	/// <summary>
	/// Format of Ini files is "r{vd}_{address}.cert"
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public class CertificationNode : Attribute
	{
		/// <summary>
		/// Contains the Virtual Device Type number
		/// </summary>
		public byte Vd;

		/// <summary>
		/// Contains the VDID for the specific node instance
		/// </summary>
		public ushort Address = 0;

		// No empty constructor
		private CertificationNode() {}

		/// <summary>
		/// Constructor for node with a fixed address
		/// </summary>
		/// <param name="vd">VDType number</param>
		/// <param name="address">VDID number</param>
		public CertificationNode(byte vd, ushort address)
		{
			this.Vd = vd;
			this.Address = address;
		}
	}
}
