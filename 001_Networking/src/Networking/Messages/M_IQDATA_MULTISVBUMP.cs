namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Multiple state variable bump payload: laid out as the set's, the values being steps.
    /// </summary>
    public class M_IQDATA_MULTISVBUMP : M_IQDATA_MULTISVSET
    {
    }
}
