namespace TELTANEX.VALRIBEX.FirmwareUpdate
{
    /// <summary>
    /// One command of a firmware file sent by HiQnet flash messages:
    /// Address sets the relocation base, Erase and Package/ResetUnit are sent at Address minus that base.
    /// </summary>
    public class HQFlashCommand
    {
        public eCmd Cmd;
        public uint Address;
        public byte[] Data;
    }
}
