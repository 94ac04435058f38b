// Stand-in for the HIDClient library (CHIDClient), the USB-HID client IQUSB20 talks to HiQnet devices through.
// This machine has no HID device: the client announces its (empty) device list once when it starts, and opening or
// writing a device path fails as a removed device.
using System;
using System.Collections;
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
        readonly Timer _announce;

        public CHIDClient()
        {
            // the devices present when the client starts are announced as a change of the device list
            _announce = new Timer(delegate { DeviceListChangedHandler h = OnDeviceListChanged; if (h != null) h(); }, null, 100, Timeout.Infinite);
        }

        // Lists the paths of the attached HID devices that match one of the vendor/product/version entries.
        public void GetDevicePathList(ArrayList pathList, ArrayList vendorProductVersion)
        {
            pathList.Clear();
        }

        public string GetVendorID(string strDevicePath) { return string.Empty; }
        public string GetProductID(string strDevicePath) { return string.Empty; }
        public string GetVersionNumber(string strDevicePath) { return string.Empty; }

        public int OpenDevice(string strDevicePath, int nTimeout) { return DeviceRemoved; }
        public int CloseDevice(string strDevicePath, int nTimeout, byte closeType) { return DeviceRemoved; }

        public int SendMessageToDevice(string strDevicePath, byte* pbMessage, int nCount, int nTimeout, byte messageType)
        {
            return DeviceRemoved;
        }

        public int SendMessageToDeviceAsync(string strDevicePath, byte* pbMessage, int nCount, int nTimeout, byte messageType)
        {
            return DeviceRemoved;
        }

        public void Dispose()
        {
            _announce.Dispose();
        }
    }
}
