using System.Collections;
using System.Collections.Generic;

namespace TELTANEX.VALRIBEX.FirmwareUpdate
{
    /// <summary>
    /// A firmware bundle for one device class, as read by FirmwareUpdate.FindDevicesBundles.
    /// </summary>
    public class BundleInfo
    {
        public string version;
        public bool useTFTP;
        public bool useHiQnet;
        public bool useReqAck;
        public int throttleReqAckNum;
        // sequence (as string) -> FlashCommand
        public Hashtable hiQnetCommands = new Hashtable();
        // names of the bundle files sent by TFTP
        public ArrayList filesToSend = new ArrayList();
        // paths of the bundle files, "<bundle folder>$<separator><file name>"
        public List<string> fileNames = new List<string>();
        // path from fileNames -> ArrayList of HQFlashCommand
        public Hashtable parsedFiles = new Hashtable();
    }
}
