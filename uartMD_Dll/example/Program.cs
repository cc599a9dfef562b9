using System;
using System.Threading;
using uartMD_Dll;

namespace uartMD_Dll.Example
{
    /// <summary>
    /// Polls slave 1 on the serial port named by the first argument, writes one holding register
    /// after about 1.5 s, and prints every result code with its bytes.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            ModbusRTU_Lib modbus = new ModbusRTU_Lib(args[0], 9600, 8, "None", "1", 5);
            modbus.ModbusRTU_EventCallback += Print;
            modbus.ModbusRTU_DecodeCallback += Print;
            modbus.addModbusSlaveScanList(new DeviceMdEnty(1, 8, 8, 2, 3));
            if (!modbus.openUartOfModbus())
                return 1;
            modbus.startModbusWork();
            Thread.Sleep(1500);
            // [06] holding register 1 = 0x0063
            modbus.sendModbusMsg(1, 0x06, 0x0001, 1, new byte[] { 0x00, 0x63 }, 1);
            Thread.Sleep(1500);
            modbus.stopModbusWork();
            modbus.closeUartOfModbus();
            return 0;
        }

        static void Print(string result, byte[] msg)
        {
            string bytes = (msg == null) ? "" : PRIVEZO.MY_DataChange.byteArray_HexStr(msg, msg.Length);
            Console.WriteLine(result + " " + bytes);
        }
    }
}
