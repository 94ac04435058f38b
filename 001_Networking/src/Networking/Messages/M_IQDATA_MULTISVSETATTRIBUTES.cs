namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Multiple state variable set attributes payload: laid out as the get attributes reply.
    /// </summary>
    public class M_IQDATA_MULTISVSETATTRIBUTES : M_IQINFO_MULTISVGETATTRIBUTES
    {
    }
}
