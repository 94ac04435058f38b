namespace TELTANEX.VALRIBEX.AccessControl.TestObjects
{
	/// <summary>
	/// Outcome of a login attempt
	/// </summary>
	public enum LoginResult : uint
	{
		None = 0,
		LoginSuccessful = 1,
		BadUser = 2,
		BadUserPassword = 3,
		BadRolePassword = 4,
		UserCancel = 5
	}
}
