// Stand-in for the HIDClient library (CHIDClient), the USB-HID client IQUSB20 talks to HiQnet devices through.
// It lists the Linux hidraw devices (/sys/class/hidraw) whose vendor and product IDs match, announces the list once when it
// starts, and writes messages to an opened device's /dev/hidrawN; it does not read from devices. Where a device can't be
// opened or written, the call fails as a removed device. This machine has no HID device: the list is empty.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace TELTANEX.VALRIBEX.HIDClient
{
    public unsafe class CSendMessageQueueItem
    {
        public byte* pbMessage;
        public int nCount;

        public void ReplaceMessageContents(byte* pbNewMessage, int nNewCount)
        {
            pbMessage = pbNewMessage;
            nCount = nNewCount;
        }
    }

    public unsafe class CHIDClient : IDisposable
    {
        public enum CHIDError
        {
            CHID_E_SUCCESS = 0,
            CHID_E_FAIL = 1,
            CHID_E_INVALID_VENDOR_IDENTIFICATION = 2,
            CHID_E_DEVICE_REMOVED = 3,
            CHID_E_GENERAL_FAILURE = 4
        }

        public enum CloseType : byte
        {
            CHID_CLT_FORCE = 0,
            CHID_CLT_DONTWAIT = 1
        }

        public enum MessageType : byte
        {
            GUARANTEED = 0,
            NOTGUARANTEED = 1
        }

        public class CVendorProductVersion
        {
            public string strVendorID;
            public string strProductID;
            public string strVersionNumber;
        }

        public delegate void DeviceListChangedHandler();
        public delegate void MsgRcvdFromDeviceHandler(string strDevicePath, byte* pbMessage, int nCount);
        public delegate void MsgRcvFromDeviceErrorHandler(string strDevicePath, int nStatus);
        public delegate void MsgSendToDeviceErrorHandler(string strDevicePath, int nErrorStatus, byte* pbMessage, int nCount);
        public delegate void MsgSendToDeviceSuccessHandler(string strDevicePath, byte* pbMessage, int nCount);
        public delegate bool ReplaceMessageHandler(Queue qMessage, byte* pbMessage, int nCount);

        public event DeviceListChangedHandler OnDeviceListChanged;
        public event MsgRcvdFromDeviceHandler OnMsgRcvdFromDevice;
        public event MsgRcvFromDeviceErrorHandler OnMsgRcvFromDeviceError;
        public event MsgSendToDeviceErrorHandler OnMsgSendToDeviceError;
        public event MsgSendToDeviceSuccessHandler OnMsgSendToDeviceSuccess;
        public event ReplaceMessageHandler OnReplaceMessage;

        const int DeviceRemoved = (int)CHIDError.CHID_E_DEVICE_REMOVED;
        const string HidRaw = "/sys/class/hidraw";

        readonly Dictionary<string, FileStream> _open = new Dictionary<string, FileStream>();
        readonly Timer _announce;

        public CHIDClient()
        {
            // the devices present when the client starts are announced as a change of the device list
            _announce = new Timer(delegate { DeviceListChangedHandler h = OnDeviceListChanged; if (h != null) h(); }, null, 100, Timeout.Infinite);
        }

        // "0003:000004D8:0000003F" (bus:vendor:product, hex) from the device's uevent; null when it has none
        static string[] HidId(string devicePath)
        {
            string uevent = Path.Combine(Path.Combine(HidRaw, Path.GetFileName(devicePath)), "device/uevent");
            if (!File.Exists(uevent))
                return null;
            foreach (string line in File.ReadAllLines(uevent))
            {
                if (line.StartsWith("HID_ID="))
                    return line.Substring(7).Split(':');
            }
            return null;
        }

        static string IdPart(string devicePath, int part)
        {
            string[] id = HidId(devicePath);
            return id == null ? string.Empty : Convert.ToInt32(id[part], 16).ToString();
        }

        // Lists the paths of the attached HID devices that match one of the vendor/product/version entries ("" matches any).
        public void GetDevicePathList(ArrayList pathList, ArrayList vendorProductVersion)
        {
            pathList.Clear();
            if (!Directory.Exists(HidRaw))
                return;
            foreach (string dir in Directory.GetDirectories(HidRaw))
            {
                string path = "/dev/" + Path.GetFileName(dir);
                foreach (CVendorProductVersion vpv in vendorProductVersion)
                {
                    if ((vpv.strVendorID == "" || vpv.strVendorID == GetVendorID(path)) && (vpv.strProductID == "" || vpv.strProductID == GetProductID(path)))
                    {
                        pathList.Add(path);
                        break;
                    }
                }
            }
        }

        public string GetVendorID(string strDevicePath) { return IdPart(strDevicePath, 1); }
        public string GetProductID(string strDevicePath) { return IdPart(strDevicePath, 2); }
        public string GetVersionNumber(string strDevicePath) { return string.Empty; }

        public int OpenDevice(string strDevicePath, int nTimeout)
        {
            lock (_open)
            {
                try
                {
                    if (!_open.ContainsKey(strDevicePath))
                        _open.Add(strDevicePath, new FileStream(strDevicePath, FileMode.Open, FileAccess.ReadWrite));
                    return (int)CHIDError.CHID_E_SUCCESS;
                }
                catch (Exception)
                {
                    return DeviceRemoved;
                }
            }
        }

        public int CloseDevice(string strDevicePath, int nTimeout, byte closeType)
        {
            lock (_open)
            {
                FileStream f;
                if (!_open.TryGetValue(strDevicePath, out f))
                    return DeviceRemoved;
                f.Close();
                _open.Remove(strDevicePath);
                return (int)CHIDError.CHID_E_SUCCESS;
            }
        }

        public int SendMessageToDevice(string strDevicePath, byte* pbMessage, int nCount, int nTimeout, byte messageType)
        {
            lock (_open)
            {
                FileStream f;
                if (!_open.TryGetValue(strDevicePath, out f))
                    return DeviceRemoved;
                try
                {
                    byte[] message = new byte[nCount];
                    System.Runtime.InteropServices.Marshal.Copy((IntPtr)pbMessage, message, 0, nCount);
                    f.Write(message, 0, nCount);
                    f.Flush();
                    return (int)CHIDError.CHID_E_SUCCESS;
                }
                catch (IOException)
                {
                    return DeviceRemoved;
                }
            }
        }

        public int SendMessageToDeviceAsync(string strDevicePath, byte* pbMessage, int nCount, int nTimeout, byte messageType)
        {
            int status = SendMessageToDevice(strDevicePath, pbMessage, nCount, nTimeout, messageType);
            if (status == (int)CHIDError.CHID_E_SUCCESS)
            {
                MsgSendToDeviceSuccessHandler ok = OnMsgSendToDeviceSuccess;
                if (ok != null)
                    ok(strDevicePath, pbMessage, nCount);
            }
            else
            {
                MsgSendToDeviceErrorHandler error = OnMsgSendToDeviceError;
                if (error != null)
                    error(strDevicePath, status, pbMessage, nCount);
            }
            return status;
        }

        public void Dispose()
        {
            _announce.Dispose();
            lock (_open)
            {
                foreach (FileStream f in _open.Values)
                    f.Close();
                _open.Clear();
            }
        }
    }
}
