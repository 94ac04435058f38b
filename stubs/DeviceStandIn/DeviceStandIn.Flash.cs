// Stands in for a HiQnet device's flash memory and its firmware loader (the device stand-in, see DeviceStandIn.cs):
// the flash messages of a firmware update. Start flash session, erase (the 4 KB sector holding the address; a sector
// not erased still holds the old firmware, all zeros, and a write can only clear bits of it), write (a block at an
// address), end flash session with the CRC-16 of the data written. The device checks that CRC against what its flash
// holds after each write and answers the end of the session with its status: 1 when they agree, 0 when not.
// At the end of each session it writes what its flash holds, from the lowest address written to the end of the
// highest block, to <temp folder>/DeviceStandIn.node<N>.flash, for whoever wants to see it.
using System;
using System.Collections.Generic;
using System.IO;
using TELTANEX.VALRIBEX.Networking;

namespace Stub.DeviceStandIn
{
    public partial class DeviceStandIn
    {
        private const uint FLASH_SECTOR = 0x1000;
        private const ushort FLASH_OK = 1, FLASH_CRC_WRONG = 0;

        /// <summary>Sector start address -> contents; a sector not there was never erased.</summary>
        private readonly Dictionary<uint, byte[]> _flash = new Dictionary<uint, byte[]>();
        private ushort _flashCrc;
        private uint _flashLow, _flashHigh;

        /// <summary>Where the device shows what its flash holds after a flash session.</summary>
        public static string FlashImagePath(ushort node)
        {
            return Path.Combine(Path.GetTempPath(), "DeviceStandIn.node" + node + ".flash");
        }

        partial void StartFlash()
        {
            _messaging.ReceiveStartFlashSession += ReceiveStartFlashSession;
            _messaging.ReceiveFlashErase += ReceiveFlashErase;
            _messaging.ReceiveFlashWrite += ReceiveFlashWrite;
            _messaging.ReceiveEndFlashSession += ReceiveEndFlashSession;
        }

        private void ReceiveStartFlashSession(ushort sw, IQNetAddress dest, IQNetAddress src, ushort flags)
        {
            lock (_flash)
            {
                _flashCrc = 0xFFFF;
                _flashLow = uint.MaxValue;
                _flashHigh = 0;
            }
            Log("start flash session {0} from {1}", sw, src);
        }

        private void ReceiveFlashErase(uint address, IQNetAddress dest, IQNetAddress src, ushort flags)
        {
            uint sector = address - address % FLASH_SECTOR;
            byte[] erased = new byte[FLASH_SECTOR];
            for (int i = 0; i < erased.Length; i++)
                erased[i] = 0xFF;
            lock (_flash)
                _flash[sector] = erased;
            Log("flash erase 0x{0:X8} from {1}", sector, src);
        }

        private void ReceiveFlashWrite(uint address, byte[] data, IQNetAddress dest, IQNetAddress src, ushort flags)
        {
            lock (_flash)
            {
                byte[] held = new byte[data.Length];
                for (uint i = 0; i < data.Length; i++)
                {
                    byte[] sector = Sector(address + i);
                    sector[(address + i) % FLASH_SECTOR] &= data[i];
                    held[i] = sector[(address + i) % FLASH_SECTOR];
                }
                _flashCrc = Crc16(_flashCrc, held);
                _flashLow = Math.Min(_flashLow, address);
                _flashHigh = Math.Max(_flashHigh, address + (uint)data.Length);
            }
        }

        private void ReceiveEndFlashSession(ushort crc, IQNetAddress dest, IQNetAddress src, ushort flags)
        {
            ushort status;
            lock (_flash)
            {
                status = (crc == _flashCrc) ? FLASH_OK : FLASH_CRC_WRONG;
                byte[] image = new byte[_flashHigh > _flashLow ? _flashHigh - _flashLow : 0];
                for (uint i = 0; i < image.Length; i++)
                    image[i] = Sector(_flashLow + i)[(_flashLow + i) % FLASH_SECTOR];
                File.WriteAllBytes(FlashImagePath(_node), image);
                Log("end flash session from {0}: CRC 0x{1:X4}, the flash's 0x{2:X4}, {3} bytes from 0x{4:X8}", src, crc, _flashCrc, image.Length, _flashLow);
            }
            _messaging.SendEndFlashSessionInfo(src, _messaging.MyAddress, status);
        }

        /// <summary>
        /// The sector holding an address; one never erased holds the old firmware (zeros).
        /// </summary>
        private byte[] Sector(uint address)
        {
            uint start = address - address % FLASH_SECTOR;
            byte[] sector;
            if (!_flash.TryGetValue(start, out sector))
                _flash[start] = sector = new byte[FLASH_SECTOR];
            return sector;
        }

        /// <summary>
        /// CRC-16 (polynomial 0xA001 reflected), continued from crc over data.
        /// </summary>
        private static ushort Crc16(ushort crc, byte[] data)
        {
            foreach (byte b in data)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }
    }
}
