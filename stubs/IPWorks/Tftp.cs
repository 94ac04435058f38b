// Stand-in for /n software IP*Works' Tftp component (commercial, not to be had here):
// the members NodeFirmwareUpdate calls, as a plain TFTP client that writes a file (RFC 1350, octet mode) over UDP.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace nsoftware.IPWorks
{
    public class TftpTransferEventArgs : EventArgs
    {
        public long BytesTransferred;
    }

    public class TftpErrorEventArgs : EventArgs
    {
        public int ErrorCode;
        public string Description;
    }

    public class TftpEndTransferEventArgs : EventArgs
    {
    }

    public class TftpException : Exception
    {
        public TftpException(string message) : base(message) { }
    }

    public class Tftp
    {
        public delegate void OnTransferHandler(object sender, TftpTransferEventArgs e);
        public delegate void OnErrorHandler(object sender, TftpErrorEventArgs e);
        public delegate void OnEndTransferHandler(object sender, TftpEndTransferEventArgs e);

        public event OnTransferHandler OnTransfer;
        public event OnErrorHandler OnError;
        public event OnEndTransferHandler OnEndTransfer;

        const int Port = 69;
        const int BlockSize = 512;
        const ushort OpWrite = 2, OpData = 3, OpAck = 4, OpError = 5;

        public string TFTPServer { get; set; }
        public int MaxRetransmits { get; set; } = 5;
        /// <summary>Seconds to wait for an acknowledgement before sending again.</summary>
        public int RetransmitTimeout { get; set; } = 5;
        public string LocalFile { get; set; }
        public string RemoteFile { get; set; }

        /// <summary>
        /// Sends LocalFile to the server as RemoteFile; raises OnTransfer per block and OnEndTransfer at the end.
        /// A refusal or a silent server raises OnError and throws.
        /// </summary>
        public void PutFile()
        {
            byte[] data = File.ReadAllBytes(LocalFile);
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                udp.Client.ReceiveTimeout = RetransmitTimeout * 1000;
                IPEndPoint server = new IPEndPoint(IPAddress.Parse(TFTPServer), Port);
                byte[] request = Packet(OpWrite, Encoding.ASCII.GetBytes(RemoteFile + "\0octet\0"));
                server = Exchange(udp, request, server, 0);

                long sent = 0;
                for (ushort block = 1; ; block++)
                {
                    int length = (int)Math.Min(BlockSize, data.Length - sent);
                    byte[] payload = new byte[2 + length];
                    payload[0] = (byte)(block >> 8);
                    payload[1] = (byte)block;
                    Array.Copy(data, sent, payload, 2, length);
                    Exchange(udp, Packet(OpData, payload), server, block);
                    sent += length;
                    if (OnTransfer != null)
                        OnTransfer(this, new TftpTransferEventArgs { BytesTransferred = sent });
                    if (length < BlockSize)
                        break;
                }
            }
            if (OnEndTransfer != null)
                OnEndTransfer(this, new TftpEndTransferEventArgs());
        }

        static byte[] Packet(ushort opcode, byte[] body)
        {
            byte[] packet = new byte[2 + body.Length];
            packet[0] = (byte)(opcode >> 8);
            packet[1] = (byte)opcode;
            body.CopyTo(packet, 2);
            return packet;
        }

        // Sends a packet until the server acknowledges the block; returns the server's transfer endpoint.
        IPEndPoint Exchange(UdpClient udp, byte[] packet, IPEndPoint server, ushort block)
        {
            for (int attempt = 0; attempt <= MaxRetransmits; attempt++)
            {
                udp.Send(packet, packet.Length, server);
                try
                {
                    while (true)
                    {
                        IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] reply = udp.Receive(ref from);
                        ushort opcode = (ushort)(reply[0] << 8 | reply[1]);
                        ushort number = (ushort)(reply[2] << 8 | reply[3]);
                        if (opcode == OpError)
                            Fail(number, Encoding.ASCII.GetString(reply, 4, reply.Length - 4).TrimEnd('\0'));
                        if (opcode == OpAck && number == block)
                            return from;
                    }
                }
                catch (SocketException)
                {
                    // timed out: send again
                }
            }
            Fail(0, "No answer from TFTP server " + TFTPServer + ".");
            return null;
        }

        void Fail(int code, string description)
        {
            if (OnError != null)
                OnError(this, new TftpErrorEventArgs { ErrorCode = code, Description = description });
            throw new TftpException(description);
        }
    }
}
