// Stand-in for the WDM helper WdmSession.exe: the real one drives a Windows driver, which can't
// run here. "attach <host> <port> <busId>" imports the reader over USB/IP and reports the states
// that WdmClientSession reads; the line STOP or the end of input releases it.
using System;
using System.Net.Sockets;
using System.Text;

namespace UsbFriends
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 4 || args[0] != "attach" || !int.TryParse(args[2], out int port))
            {
                Console.Error.WriteLine("WdmSession attach <host> <port> <busId>");
                return 2;
            }
            Console.WriteLine("STATE STARTING");
            using (TcpClient client = new TcpClient())
            {
                try { client.Connect(args[1], port); }
                catch (SocketException)
                {
                    Console.WriteLine("ERROR CONNECT");
                    return 1;
                }
                NetworkStream stream = client.GetStream();
                // OP_REQ_IMPORT: version 0x0111, code 0x8003, status 0, then busid[32].
                byte[] request = new byte[40];
                request[0] = 0x01; request[1] = 0x11; request[2] = 0x80; request[3] = 0x03;
                Encoding.ASCII.GetBytes(args[3]).CopyTo(request, 8);
                stream.Write(request, 0, request.Length);
                // OP_REP_IMPORT: code 0x0003 and status 0, followed by the 312-byte device record.
                byte[] reply = Read(stream, 8);
                if (reply == null || reply[3] != 0x03 || BitConverter.ToInt32(reply, 4) != 0 || Read(stream, 312) == null)
                {
                    Console.WriteLine("ERROR IMPORT");
                    return 1;
                }
                Console.WriteLine("STATE PORT 1");
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "STOP") { }
                Console.WriteLine("STATE DISCONNECTING");
            }
            Console.WriteLine("STATE RELEASED");
            return 0;
        }

        private static byte[] Read(NetworkStream stream, int length)
        {
            byte[] data = new byte[length];
            try
            {
                for (int done = 0, read; done < length; done += read)
                    if ((read = stream.Read(data, done, length - done)) == 0) return null;
            }
            catch (System.IO.IOException) { return null; }
            return data;
        }
    }
}
