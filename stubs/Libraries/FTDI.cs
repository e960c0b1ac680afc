// Stand-in for FTD2XX_NET.FTDI, the driver of the outside FTDI USB chip (the USB radio module).
// No module is attached on this machine: the driver lists no device and every call on a closed
// device answers FT_DEVICE_NOT_OPENED. Only the members the program calls.
namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS { FT_OK, FT_INVALID_HANDLE, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED, FT_IO_ERROR }

        public class FT_DEVICE_INFO_NODE
        {
            public uint Flags;
            public uint ID;
            public string SerialNumber;
            public string Description;
        }

        bool opened;

        FT_STATUS IfOpen() { return opened ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED; }

        public FT_STATUS GetLibraryVersion(ref uint version) { version = 0x00030200; return FT_STATUS.FT_OK; }
        public FT_STATUS GetNumberOfDevices(ref uint count) { count = 0; return FT_STATUS.FT_OK; }
        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] list) { return FT_STATUS.FT_OK; }
        public FT_STATUS OpenByDescription(string description) { return FT_STATUS.FT_DEVICE_NOT_FOUND; }
        public FT_STATUS CyclePort() { return IfOpen(); }
        public FT_STATUS Rescan() { return FT_STATUS.FT_OK; }
        public FT_STATUS Close() { opened = false; return FT_STATUS.FT_OK; }
        public FT_STATUS SetBaudRate(uint baud) { return IfOpen(); }
        public FT_STATUS SetLatency(byte latency) { return IfOpen(); }
        public FT_STATUS SetBitMode(byte mask, byte mode) { return IfOpen(); }
        public FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout) { return IfOpen(); }
        public FT_STATUS Purge(uint mask) { return IfOpen(); }
        public FT_STATUS GetPinStates(ref byte pins) { pins = 0; return IfOpen(); }
        public FT_STATUS GetRxBytesAvailable(ref uint count) { count = 0; return IfOpen(); }
        public FT_STATUS Read(byte[] buffer, uint count, ref uint read) { read = 0; return IfOpen(); }
        public FT_STATUS Write(byte[] buffer, int count, ref uint written) { written = 0; return IfOpen(); }
        public FT_STATUS Write(byte[] buffer, uint count, ref uint written) { written = 0; return IfOpen(); }
    }
}
