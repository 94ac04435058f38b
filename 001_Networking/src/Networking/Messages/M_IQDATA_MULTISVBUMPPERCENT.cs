namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Multiple state variable bump by percentage payload: laid out as the set's.
    /// </summary>
    public class M_IQDATA_MULTISVBUMPPERCENT : M_IQDATA_MULTISVSETPERCENT
    {
    }
}
