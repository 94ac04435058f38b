namespace TELTANEX.VALRIBEX.FirmwareUpdate
{
    /// <summary>
    /// One step of a bundle's HiQnet update, run in the order of sequence.
    /// data: StartSession the session number (decimal), Erase a comma list of "0x…" addresses,
    /// FirmwareFile the name of a bundle file, EndSession nothing.
    /// </summary>
    public class FlashCommand
    {
        public enum FlashCommands
        {
            StartSession,
            EndSession,
            Erase,
            FirmwareFile
        }

        public int sequence;
        public FlashCommands command;
        public string data;
    }
}
