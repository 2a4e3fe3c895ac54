// Stand-in for the owner's exported reader: the Alcor AU9540 is a device and can't be had here,
// so this loopback listener answers the two USB/IP requests that the guest side sends.
// OP_REQ_DEVLIST lists one device (bus id 1-1, 058F:9540, full speed, one configuration, one
// interface of class 0x0B); OP_REQ_IMPORT takes the reader until that connection closes.
// The rental server stand-in and the tests compile this file.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace UsbFriends
{
    internal sealed class UsbipDevice : IDisposable
    {
        private const string Bus = "1-1";
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly object gate = new object();
        private bool taken;

        public UsbipDevice()
        {
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(AcceptAsync);
        }

        public int Port { get; private set; }

        private async Task AcceptAsync()
        {
            try
            {
                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    _ = Task.Run(() => Serve(client));
                }
            }
            catch (Exception)
            {
                // Dispose stopped the listener.
            }
        }

        private void Serve(TcpClient client)
        {
            bool imported = false;
            try
            {
                NetworkStream stream = client.GetStream();
                byte[] request = Read(stream, 8);
                int code = request[2] << 8 | request[3];
                if (code == 0x8005)
                {
                    // OP_REP_DEVLIST: one device record and its one interface (class, subclass, protocol, pad).
                    Write(stream, Header(0x0005, 0), BigEndian(1, 4), Record(), new byte[] { 0x0B, 0, 0, 0 });
                }
                else if (code == 0x8003)
                {
                    string bus = Encoding.ASCII.GetString(Read(stream, 32)).TrimEnd('\0');
                    lock (gate) if (bus == Bus && !taken) taken = imported = true;
                    if (!imported)
                    {
                        Write(stream, Header(0x0003, 1));
                        return;
                    }
                    Write(stream, Header(0x0003, 0), Record());
                    // The imported reader's traffic is read and dropped until the guest lets go.
                    byte[] buffer = new byte[4096];
                    while (stream.Read(buffer, 0, buffer.Length) > 0) { }
                }
            }
            catch (Exception)
            {
                // The guest closed the connection.
            }
            finally
            {
                if (imported) lock (gate) taken = false;
                client.Close();
            }
        }

        private static byte[] Header(int code, int status)
        {
            byte[] header = new byte[8];
            Array.Copy(BigEndian(0x0111, 2), 0, header, 0, 2);
            Array.Copy(BigEndian(code, 2), 0, header, 2, 2);
            Array.Copy(BigEndian(status, 4), 0, header, 4, 4);
            return header;
        }

        private static byte[] Record()
        {
            // path[256], busid[32], busnum, devnum, speed (2 = full), idVendor, idProduct,
            // bcdDevice, class, subclass, protocol, configuration value, configurations, interfaces.
            byte[] record = new byte[312];
            Encoding.ASCII.GetBytes("/sys/devices/pci0000:00/0000:00:14.0/usb1/" + Bus).CopyTo(record, 0);
            Encoding.ASCII.GetBytes(Bus).CopyTo(record, 256);
            BigEndian(1, 4).CopyTo(record, 288);
            BigEndian(2, 4).CopyTo(record, 292);
            BigEndian(2, 4).CopyTo(record, 296);
            BigEndian(0x058F, 2).CopyTo(record, 300);
            BigEndian(0x9540, 2).CopyTo(record, 302);
            BigEndian(0x0100, 2).CopyTo(record, 304);
            record[309] = 1;
            record[310] = 1;
            record[311] = 1;
            return record;
        }

        private static byte[] BigEndian(int value, int length)
        {
            byte[] data = new byte[length];
            for (int i = length - 1; i >= 0; i--, value >>= 8) data[i] = (byte)value;
            return data;
        }

        private static byte[] Read(NetworkStream stream, int length)
        {
            byte[] data = new byte[length];
            for (int done = 0, read; done < length; done += read)
                if ((read = stream.Read(data, done, length - done)) == 0) throw new System.IO.EndOfStreamException();
            return data;
        }

        private static void Write(NetworkStream stream, params byte[][] parts)
        {
            foreach (byte[] part in parts) stream.Write(part, 0, part.Length);
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
