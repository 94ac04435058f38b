// Stand-in for USBSharp, the setupapi/hid.dll wrapper USBPhy opens HID devices with.
// This machine has no HID device: enumeration finds none, and every handle stays closed (-1).
public class USBSharp
{
    public struct HIDD_ATTRIBUTES
    {
        public uint VendorID;
        public uint ProductID;
    }

    public struct HIDP_CAPS
    {
        public ushort InputReportByteLength;
        public ushort OutputReportByteLength;
    }

    public string DevicePathName = "";
    public int HidHandle = -1;
    public int ReadHandle = -1;
    public HIDD_ATTRIBUTES myHIDD_ATTRIBUTES;
    public HIDP_CAPS myHIDP_CAPS;

    public void CT_HidGuid() { }
    public void CT_SetupDiGetClassDevs() { }
    public int CT_SetupDiEnumDeviceInterfaces(int index) { return 0; }
    public void CT_SetupDiGetDeviceInterfaceDetail(ref int requiredSize, int bufferSize) { requiredSize = 0; }
    public void CT_SetupDiGetDeviceInterfaceDetailx(ref int requiredSize, int bufferSize) { DevicePathName = ""; }
    public void CT_SetupDiDestroyDeviceInfoList() { }
    public int CT_CreateFile(string devicePathName) { return 0; }
    public int CT_CreateReadFile(string devicePathName) { return 0; }
    public int CT_HidD_GetAttributes(int hidHandle) { return 0; }
    public void CT_HidD_SetNumInputBuffers(int hidHandle, int numberBuffers) { }
    public int CT_HidD_GetPreparsedData(int hidHandle, ref int preparsedData) { return 0; }
    public void CT_HidP_GetCaps(int preparsedData) { }
    public void CT_HidD_FreePreparsedData(int preparsedData) { }
    public void CT_HidD_SetFeature(int hidHandle, byte[] report) { }
    public int CT_ReadFile(byte[] buffer, int length, int timeout) { return 0; }
    public int CT_WriteFile(byte[] buffer, int length) { return 0; }
    public void CT_CloseHandle(int handle) { HidHandle = -1; }
    public void CT_CloseReadHandle(int handle) { ReadHandle = -1; }
}
