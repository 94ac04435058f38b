namespace TELTANEX.VALRIBEX.AccessControl
{
	/// <summary>
	/// Used for devices that are server file based so that device controls can be 
	/// controlled by the access control manager. 
	/// </summary>
	public interface IAccessControlManager
	{
		/// <summary>
		/// Takes the device address and the requested permissions
		/// </summary>
		/// <since>1.0.10 </since>
		/// <param name="deviceAddress"></param>
		/// <param name="requestedPermission"></param>
		/// <returns>bool</returns>
		bool IsAllowedDeviceFunction(ushort deviceAddress, eNmPermissions requestedPermission);
	}

}
