using System;
using System.Net.Sockets;

namespace PRIVEZO.Example
{
    /// <summary>
    /// Talks Modbus TCP to unit 1 at the host and port given as arguments: writes registers and
    /// coils, reads them back, and prints what the library decodes from each reply.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            using TcpClient client = new TcpClient(args[0], int.Parse(args[1]));
            NetworkStream stream = client.GetStream();
            VelnefenModbusLib modbus = new VelnefenModbusLib(1, 1);
            modbus.mMDTCP_EventCallback += (cmd, msg, len) =>
                Console.WriteLine("cmd 0x" + cmd.ToString("X2") + ": "
                    + (msg == null ? "write echo" : MY_DataChange.byteArray_HexStr(msg, len)));

            byte[][] requests =
            {
                modbus.makeModbusTcp_06_Packaget(0, 0x0102),
                modbus.makeModbusTcp_16_Packaget(1, 2, new byte[] { 0x00, 0x0A, 0x00, 0x0B }),
                modbus.makeModbusTcp_Packaget(0x03, 0, 4, null, 0),
                modbus.makeModbusTcp_0F_Packaget(0, 10, new byte[] { 0x05, 0x02 }),
                modbus.makeModbusTcp_05_Packaget(1, true),
                modbus.makeModbusTcp_Packaget(0x01, 0, 16, null, 0),
            };
            byte[] reply = new byte[260];
            foreach (byte[] request in requests)
            {
                stream.Write(request, 0, request.Length);
                // MBAP header first, then as many bytes as its length field names.
                int got = 0;
                while (got < 6 || got < 6 + ((reply[4] << 8) | reply[5]))
                {
                    int n = stream.Read(reply, got, reply.Length - got);
                    if (n == 0)
                        break;
                    got += n;
                }
                modbus.decodeModbusTcpMsg(reply, got);
            }
        }
    }
}
