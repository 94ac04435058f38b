namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Discovery information payload: laid out as the discovery query's.
    /// </summary>
    public class M_IQINFO_DISCO : M_IQDATA_DISCO
    {
    }
}
