using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Text;
using System.Threading;
using uartMD_Dll;
using Xunit;

namespace uartMD_Dll.Tests
{
    /// <summary>
    /// The library opens MODBUS_PORT; the test plays the slave device on MODBUS_DEVICE, the other
    /// end of the virtual serial line that stubs/virtual-serial.sh makes.
    /// </summary>
    [Collection("serial port")]
    public class ModbusRTU_LibTests : IDisposable
    {
        private static readonly string Port = Environment.GetEnvironmentVariable("MODBUS_PORT");
        private readonly SerialPort device = new SerialPort(Environment.GetEnvironmentVariable("MODBUS_DEVICE"), 9600);
        private readonly BlockingCollection<(string code, byte[] msg)> results = new BlockingCollection<(string, byte[])>();
        private ModbusRTU_Lib modbus;

        public ModbusRTU_LibTests()
        {
            device.ReadTimeout = 5000;
            device.Open();
            device.DiscardInBuffer();
        }

        public void Dispose()
        {
            if (modbus != null)
            {
                modbus.stopModbusWork();
                modbus.closeUartOfModbus();
            }
            device.Close();
        }

        private void Create(string port, string parity, string stop)
        {
            // A poll every 10 ticks (about 200 ms) leaves time to answer each request.
            modbus = new ModbusRTU_Lib(port, 9600, 8, parity, stop, 10);
            modbus.ModbusRTU_EventCallback += (code, msg) => results.Add((code, msg));
            modbus.ModbusRTU_DecodeCallback += (code, msg) => results.Add((code, msg));
        }

        private void OpenWith(params DeviceMdEnty[] slaves)
        {
            Create(Port, "None", "1");
            foreach (DeviceMdEnty slave in slaves)
                modbus.addModbusSlaveScanList(slave);
            Assert.True(modbus.openUartOfModbus());
            Assert.Equal("Y00", Next().code);
        }

        private (string code, byte[] msg) Next()
        {
            Assert.True(results.TryTake(out (string, byte[]) result, 5000), "no result reported");
            return result;
        }

        private byte[] ReadRequest()
        {
            byte[] request = new byte[8];
            for (int got = 0; got < request.Length; )
                got += device.Read(request, got, request.Length - got);
            return request;
        }

        private void AssertReply(string decoded, params byte[] reply)
        {
            device.Write(reply, 0, reply.Length);
            AssertReported(decoded, reply);
        }

        private void AssertReported(string decoded, byte[] reply)
        {
            (string code, byte[] msg) raw = Next();
            Assert.Equal("M00", raw.code);
            Assert.Equal(reply, raw.msg);
            (string code, byte[] msg) result = Next();
            Assert.Equal(decoded, result.code);
            Assert.Equal(reply, result.msg);
        }

        [Fact]
        public void OpenChecksThePortAndItsSettings()
        {
            // With no one subscribed, the missing port is still refused rather than thrown on.
            Assert.False(new ModbusRTU_Lib("/dev/ttyUSB89", 9600, 8, "None", "1", 10).openUartOfModbus());
            Create("/dev/ttyUSB89", "None", "1");
            Assert.False(modbus.openUartOfModbus());
            Assert.Equal("E00", Next().code);
            Create(Port, "None", "3");
            modbus.openUartOfModbus();
            Assert.Equal("E02", Next().code);
            Create(Port, "Mark", "1");
            modbus.openUartOfModbus();
            Assert.Equal("E03", Next().code);
            Assert.False(modbus.sendModbusMsg(1, 0x03, 0, 1, null, 0));
            OpenWith();
        }

        [Fact]
        public void PollingReadsEachSlaveInTurn()
        {
            OpenWith(new DeviceMdEnty(1, 8, 0, 2, 3), new DeviceMdEnty(2, 0, 4, 0, 0));
            modbus.startModbusWork();

            Assert.Equal(new byte[] { 0x01, 0x01, 0x00, 0x00, 0x00, 0x08, 0x3D, 0xCC }, ReadRequest());
            AssertReply("D01", 0x01, 0x01, 0x01, 0x0D, 0x90, 0x4D);
            Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x03, 0x05, 0xCB }, ReadRequest());
            AssertReply("D03", 0x01, 0x03, 0x06, 0x00, 0x01, 0x00, 0x02, 0xFF, 0xFF, 0xBC, 0xC5);
            Assert.Equal(new byte[] { 0x01, 0x04, 0x00, 0x00, 0x00, 0x02, 0x71, 0xCB }, ReadRequest());
            AssertReply("D04", 0x01, 0x04, 0x04, 0x01, 0x02, 0x00, 0x2A, 0xDA, 0x67);
            Assert.Equal(new byte[] { 0x02, 0x02, 0x00, 0x00, 0x00, 0x04, 0x79, 0xFA }, ReadRequest());

            modbus.deletAllModbusSalve(2);
            Thread.Sleep(500);
            device.DiscardInBuffer();
            for (int i = 0; i < 4; i++)
                Assert.Equal(0x01, ReadRequest()[0]);

            modbus.stopModbusWork();
            Thread.Sleep(500);
            device.DiscardInBuffer();
            Thread.Sleep(1000);
            Assert.Equal(0, device.BytesToRead);
        }

        [Fact]
        public void ManualCommandHoldsPollingUntilItsEcho()
        {
            OpenWith(new DeviceMdEnty(1, 8, 0, 2, 3));
            modbus.startModbusWork();
            byte[] write = { 0x01, 0x06, 0x00, 0x01, 0x00, 0x63, 0x98, 0x23 };
            Assert.True(modbus.sendModbusMsg(1, 0x06, 0x0001, 1, new byte[] { 0x00, 0x63 }, 1));
            Assert.Equal("F00", Next().code);
            byte[] request;
            do
                request = ReadRequest();   // polls sent before the command
            while (request[1] != 0x06);
            Assert.Equal(write, request);

            Thread.Sleep(1000);
            Assert.Equal(0, device.BytesToRead);
            AssertReply("D06", write);
            Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x03, 0x05, 0xCB }, ReadRequest());
        }

        [Fact]
        public void BadRepliesAreReportedAsErrors()
        {
            OpenWith();
            Assert.True(modbus.sendModbusMsg(1, 0x03, 0, 1, null, 0));
            Assert.Equal("F00", Next().code);
            ReadRequest();
            AssertReply("AE0", 0x02, 0x03, 0x02, 0x00, 0x01, 0x3D, 0x84);
            AssertReply("PE0", 0x01, 0x83, 0x02, 0xC0, 0xF1);
            AssertReply("CE0", 0x01, 0x03, 0x02, 0x00, 0x01, 0x79, 0x85);
            // A reply that comes over two reads is reported once, whole.
            byte[] reply = { 0x01, 0x03, 0x02, 0x00, 0x01, 0x79, 0x84 };
            device.Write(reply, 0, 3);
            Thread.Sleep(20);
            device.Write(reply, 3, 4);
            AssertReported("D03", reply);
        }
    }

    public class MY_DataChangeTests
    {
        [Fact]
        public void CrcAndHexHelpers()
        {
            Assert.Equal(0x4B37, MY_DataChange.CRCCalc(Encoding.ASCII.GetBytes("123456789"), 9));
            Assert.Equal(0xC0, MY_DataChange.HexToByte("c0"));
            Assert.Equal(0xAB, MY_DataChange.HexToByte("Ab"));
            Assert.Equal(0, MY_DataChange.HexToByte("CZ"));
        }
    }
}
