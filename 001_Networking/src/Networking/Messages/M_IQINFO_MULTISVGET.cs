namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Multiple state variable get reply: laid out as the set's.
    /// </summary>
    public class M_IQINFO_MULTISVGET : M_IQDATA_MULTISVSET
    {
    }
}
