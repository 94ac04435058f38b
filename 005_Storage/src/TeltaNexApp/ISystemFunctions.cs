namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// Handed by the program to the library (SAHelper.SetupTeltaNexApplication) and passed through; no member is called.
    /// </summary>
    public interface ISystemFunctions
    {
    }
}
