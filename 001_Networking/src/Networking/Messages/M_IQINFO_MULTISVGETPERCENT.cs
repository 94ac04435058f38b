namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Multiple state variable get by percentage reply: laid out as the set's.
    /// </summary>
    public class M_IQINFO_MULTISVGETPERCENT : M_IQDATA_MULTISVSETPERCENT
    {
    }
}
