/*
 * Runs a Modbus RTU master on one serial port. Once the port is open and startModbusWork has been
 * called, a 20 ms timer walks the registered slave list and writes one read request every
 * sScanTimeThr ticks; sendModbusMsg can pause that scan for a one-off command. Bytes from the port
 * are gathered in sRecvBuf and cut into frames by function code. Each frame goes to
 * ModbusRTU_EventCallback as "M00" and then to msgDecode, which reports a result code through
 * ModbusRTU_DecodeCallback. The timer thread, the receive event and callers of sendModbusMsg all
 * read and write the same scan fields.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Timers;

namespace uartMD_Dll
{
    public class ModbusRTU_Lib
    {
        /// <summary>
        /// Status codes: E00 port missing or failed to open, E01 no port name, E02 bad stop bits,
        /// E03 bad parity, Y00 opened, F00 manual command written, M00 one received frame in msg;
        /// msg is null for all but M00.
        /// </summary>
        public delegate void ModbusRTU_EventHandler(string result, byte[] msg);
        /// <summary>
        /// Starts with an empty handler, so it can be raised when nobody has subscribed.
        /// </summary>
        public event ModbusRTU_EventHandler ModbusRTU_EventCallback = delegate { };
        /// <summary>
        /// Decode codes: AE0 address not the one expected, PE0 exception reply, CE0 CRC mismatch,
        /// D01 to D10 a good reply named by its function code, D00 any other good reply; msg is
        /// always the frame.
        /// </summary>
        public delegate void ModbusRTU_DecodeHandler(string result, byte[] msg);
        public event ModbusRTU_DecodeHandler ModbusRTU_DecodeCallback = delegate { };

        private SerialPort myUartFy = new SerialPort();
        private string mComNum;
        private int    mBaud=9600;//波特率
        private int    mDataLen=8;//数据位
        private string mChkLen="None";//使用校验
        private string mStopLen="1";//停止位
        private System.Timers.Timer vTimer;
        /// <summary>
        /// Which read the scan sends next for the current slave: 0 coils, 1 discrete inputs, 2
        /// holding registers, 3 input registers.
        /// </summary>
        private int sScanStep = 0;//轮寻Step
        /// <summary>
        /// Index into mListDeviceNode of the slave being polled; set back to 0 when it passes the
        /// end of the list.
        /// </summary>
        private int sScanWhich = 0;//轮寻的地点
        /// <summary>
        /// Timer ticks spent waiting on a manual command; past 200 ticks (about 4 s at 20 ms) the
        /// scan resumes even with no write echo.
        /// </summary>
        private int sScanWaitTime = 0;
        /// <summary>
        /// Ticks since the last scan request; a request goes out when it reaches sScanTimeThr.
        /// </summary>
        private int sScanDelayTime = 0;
        /// <summary>
        /// True while a manual command waits for its reply; the scan sends nothing meanwhile.
        /// </summary>
        private bool sHandCmd = false;
        private List<DeviceMdEnty> mListDeviceNode=new List<DeviceMdEnty>();
        /// <summary>
        /// Ticks per scan request, e.g. 5 gives one request per 100 ms.
        /// </summary>
        private int sScanTimeThr = 2;//多少时基内完成判断
        private bool sStartModbusWork = false;
        /// <summary>
        /// Slave address the next reply must carry; set before each write and checked first in
        /// msgDecode.
        /// </summary>
        private int sTempSlaveAddr = 0;
        private byte[] sRecvBuf = new byte[1024];//接收缓存
        private int sRecvLen = 0;//缓存中未成帧的字节数
        /// <summary>
        /// Environment.TickCount64 in ms at the end of the last receive event.
        /// </summary>
        private long sRecvTick = 0;
        public ModbusRTU_Lib(string comnum,int buad,int dataLen,string chklen,string stoplen,int scantime)
        {
            mComNum=comnum;
            mBaud=buad;
            mDataLen=dataLen;
            mChkLen=chklen;
            mStopLen=stoplen;
            // Values below 1 are stored as 1, so the scan sends at most one request per 20 ms
            // tick.
            if (scantime < 1)
                sScanTimeThr = 1;
            else
                sScanTimeThr = scantime;

            this.clearAllModbusSalve();

            // The handler is hooked once here; the port stays closed until openUartOfModbus.
            myUartFy.DataReceived+=this.ComPort_DataReceived;
            myUartFy.ReadTimeout=1000;
            // The receive event may fire after a single byte, which is why ComPort_DataReceived
            // buffers partial frames.
            myUartFy.ReceivedBytesThreshold=1;
            myUartFy.Close();
        }
        public void clearAllModbusSalve()
        {
            if (mListDeviceNode != null)
                mListDeviceNode.Clear();
        }
        /// <summary>
        /// Walks backwards so RemoveAt does not shift an unvisited item past the index; every entry
        /// with whichAddr is removed, not just the first.
        /// </summary>
        public void deletAllModbusSalve(int whichAddr)
        {
            if (mListDeviceNode != null)
            {
                for (int i = mListDeviceNode.Count - 1; i >= 0; i--)
                {
                    if(mListDeviceNode[i].xSlaveAddr== whichAddr)
                    mListDeviceNode.RemoveAt(i);
                }
            }

        }

        /// <summary>
        /// The new slave is polled once sScanWhich reaches its index.
        /// </summary>
        public void addModbusSlaveScanList(DeviceMdEnty xDeviceMdEnty)
        {
            mListDeviceNode.Add(xDeviceMdEnty);
        }
        /// <summary>
        /// The name must match an entry of SerialPort.GetPortNames exactly; if none does, E00 is
        /// raised and the port is not touched. The result is also false when openCom stopped on a
        /// bad setting or an exception.
        /// </summary>
        public bool openUartOfModbus()
        {
            bool isExist = false;
            string[] portNames = SerialPort.GetPortNames();
            foreach (string name in portNames)
            {
                if (name.Equals(mComNum))
                {
                    isExist = true;
                    break;
                }
            }
            if (!isExist)
            {
                this.ModbusRTU_EventCallback("E00", null);
                return false; 
            }
            this.openCom();//打开串口设置
            return myUartFy.IsOpen;
        }
        public bool closeUartOfModbus()
        {
            myUartFy.Close();
            return true;
        }
        /// <summary>
        /// Creates the timer only when the flag is false; stopModbusWork clears it, so each start
        /// after a stop creates another Timer.
        /// </summary>
        public void startModbusWork()
        {
            //开启定时器
            if (!sStartModbusWork)
            {
                sStartModbusWork = true;
                this.initTimer();//创建定时器
            }
        }
        /// <summary>
        /// With the flag cleared, scanModbusSlaveDevice returns at its first check.
        /// </summary>
        public void stopModbusWork()
        {
            sStartModbusWork = false;

            if (vTimer != null)
                vTimer.Enabled = false;
        }
        /// <summary>
        /// Writes one request built from the caller's arguments, outside the scan. It sets sHandCmd
        /// so the timer sends nothing until a write echo clears it in msgDecode or 200 ticks pass.
        /// It resets sScanStep and sScanWhich so the scan starts again from the coils of the first
        /// slave. Returns false only when the port is closed.
        /// </summary>
        public bool sendModbusMsg(int slaveAddr,int cmdTe,int addrTe,int lenTe,byte[] msgBuf,int msgLen)
        {
            if (!myUartFy.IsOpen)
                return false;
            // The reply must carry this address to pass msgDecode.
            sTempSlaveAddr = slaveAddr;
            sScanWaitTime = 0;
            sHandCmd = true;

            sScanStep = 0;
            sScanWhich = 0;
            Thread.Sleep(100);

            PRIVEZO.VelnefenModbusLib xModbusLib = new PRIVEZO.VelnefenModbusLib((byte)slaveAddr, 0);
            byte[] sendBuf = xModbusLib.makeModbusRtu_Packaget(cmdTe, addrTe, lenTe, msgBuf, msgLen);
            myUartFy.Write(sendBuf, 0, sendBuf.Length);
            this.ModbusRTU_EventCallback("F00", null);
            Console.WriteLine("---发送数据！");
            return true;
        }
        /// <summary>
        /// An already open port is left as it is, with no event. Stop bits and parity are checked
        /// before Open, so a bad value raises E02 or E03 and the port stays closed.
        /// </summary>
        private void openCom()
        {
            if (myUartFy.IsOpen)//打开串口
            {//串口已经被占用！
                return;
            }
            if (mComNum == null)
            {
                this.ModbusRTU_EventCallback("E01", null);
                return;
            }
            myUartFy.PortName = mComNum;
            try
            {
                myUartFy.BaudRate = mBaud;
                myUartFy.DataBits = mDataLen;
                switch (mStopLen)
                {
                    case "1":
                        myUartFy.StopBits = StopBits.One;
                        break;
                    case "1.5":
                        myUartFy.StopBits = StopBits.OnePointFive;
                        break;
                    case "2":
                        myUartFy.StopBits = StopBits.Two;
                        break;
                    default:
                        this.ModbusRTU_EventCallback("E02", null);
                        return;
                }
                switch (mChkLen)
                {
                    case "None":
                        myUartFy.Parity = Parity.None;
                        break;
                    case "Odd":
                        myUartFy.Parity = Parity.Odd;
                        break;
                    case "Even":
                        myUartFy.Parity = Parity.Even;
                        break;
                    default:
                        this.ModbusRTU_EventCallback("E03", null);
                        return;
                }
                myUartFy.Open();//开启串口
                this.ModbusRTU_EventCallback("Y00", null);

            }
            catch (Exception ex)
            {
                // Any exception from the setters or from Open is reported as E00, the same code as
                // a missing port.
                Console.WriteLine("创建串口失败:"+ex.Message);
                this.ModbusRTU_EventCallback("E00", null);
            }
        }
        private void ComPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {

            if (myUartFy.IsOpen)
            {
                try
                {
                    // One event can hold part of a reply or more than one reply, so the bytes are
                    // kept until the frame that the function code implies is whole. Bytes left from
                    // a broken frame are dropped after 50 ms without data.
                    if (Environment.TickCount64 - sRecvTick > 50)
                        sRecvLen = 0;
                    // Appends at sRecvLen; the count argument is the free space left in the
                    // 1024-byte buffer.
                    sRecvLen += myUartFy.Read(sRecvBuf, sRecvLen, sRecvBuf.Length - sRecvLen);//读取数据
                    int frameLen;
                    // rtuFrameLen returns int.MaxValue while the length is unknown, which ends the
                    // loop; e.g. the 9 bytes 01 03 04, four data bytes and two CRC bytes give 5 +
                    // 4 = 9, so one frame is taken and sRecvLen drops to 0.
                    while ((frameLen = this.rtuFrameLen()) <= sRecvLen)
                    {
                        byte[] frame = new byte[frameLen];
                        Array.Copy(sRecvBuf, 0, frame, 0, frameLen);
                        sRecvLen -= frameLen;
                        // Moves the unread bytes to the front, so the next frame starts at index 0
                        // as rtuFrameLen expects.
                        Array.Copy(sRecvBuf, frameLen, sRecvBuf, 0, sRecvLen);
                        this.ModbusRTU_EventCallback("M00", frame);
                        this.msgDecode(frame);
                    }
                    // Stamped after parsing, so the 50 ms gap is measured from the last event that
                    // brought data.
                    sRecvTick = Environment.TickCount64;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("通信出错提示:" + ex.Message);
                }
            }
        }

        private int rtuFrameLen()
        {
            // Length of the reply at the start of sRecvBuf: 5 for an exception reply, 5 plus the
            // byte count for a read, 8 for a write echo, and for other function codes all that
            // has come. int.MaxValue while too few bytes have come to tell.
            if (sRecvLen < 2)
                return int.MaxValue;
            // Any function byte above 0x80 is an exception reply: address, function, exception
            // code and two CRC bytes.
            if (sRecvBuf[1] > 0x80)
                return 5;
            switch (sRecvBuf[1])
            {
                case 1:
                case 2:
                case 3:
                case 4:
                    // Needs the byte-count byte at index 2: address, function, count, count data
                    // bytes, then the CRC; e.g. count 20 gives 25.
                    return (sRecvLen < 3) ? int.MaxValue : 5 + sRecvBuf[2];
                case 5:
                case 6:
                case 0x0f:
                case 0x10:
                    // Write replies echo address, function, two address bytes, two value or
                    // quantity bytes and the CRC.
                    return 8;
                default:
                    // Unknown function codes take every byte buffered so far as one frame.
                    return sRecvLen;
            }
        }

        /// <summary>
        /// Checks the expected address first, then the exception bit, then the CRC, so a frame from
        /// another slave is reported AE0 and an exception reply PE0 without any CRC check.
        /// </summary>
        private void msgDecode(byte[] msgByte)
        {
            if (sTempSlaveAddr != msgByte[0])
            {
                this.ModbusRTU_DecodeCallback("AE0", msgByte);
                return;
            }
            if (msgByte[1] > 0x80)
            {
                this.ModbusRTU_DecodeCallback("PE0", msgByte);
                return;
            }
            int calcCrc = PRIVEZO.MY_DataChange.CRCCalc(msgByte, msgByte.Length - 2);
            // The CRC sits low byte first in the last two bytes; e.g. the ending C5 CD gives
            // recvCrc 0xCDC5.
            int recvCrc = msgByte[msgByte.Length - 1];
            recvCrc <<= 8; recvCrc += msgByte[msgByte.Length - 2];
            if (calcCrc == recvCrc)
            {
                switch (msgByte[1])
                {
                    // Read replies only report; the scan state is left alone because the timer
                    // already advanced sScanStep when it sent the request.
                    case 01://读取线圈
                        this.ModbusRTU_DecodeCallback("D01", msgByte);
                        break;
                    case 2://读取离散输入量
                        this.ModbusRTU_DecodeCallback("D02", msgByte);
                        break;
                    case 0x03://保持寄存器
                        this.ModbusRTU_DecodeCallback("D03", msgByte);
                        break;
                    case 0x04://读输入寄存器
                        this.ModbusRTU_DecodeCallback("D04", msgByte);
                        break;
                    case 0x05://写线圈
                        this.ModbusRTU_DecodeCallback("D05", msgByte);
                        Console.WriteLine("---发送成功！");
                        // One below the threshold makes the next tick send at once, since the tick
                        // adds 1 before comparing. Coil writes restart the scan at the coils of
                        // the first slave and end the manual-command wait.
                        sScanDelayTime = sScanTimeThr - 1;
                        sScanStep = 0;sScanWhich = 0;
                        sHandCmd = false;
                        break;
                    case 0x06://写寄存器
                        this.ModbusRTU_DecodeCallback("D06", msgByte);
                        sScanDelayTime = sScanTimeThr - 1;
                        // Register writes restart the scan at step 2, holding registers, of the
                        // first slave, skipping its coils and discrete inputs.
                        sScanStep = 2; sScanWhich = 0;
                        sHandCmd = false;
                        break;
                    case 0x0f://写多个线圈
                        this.ModbusRTU_DecodeCallback("D0F", msgByte);
                        sScanDelayTime = sScanTimeThr - 1;
                        sScanStep = 0;sScanWhich = 0;
                        sHandCmd = false;
                        break;
                    case 0x10://写多个寄存器
                        this.ModbusRTU_DecodeCallback("D10", msgByte);
                        sScanDelayTime = sScanTimeThr - 1;
                        sScanStep = 2;sScanWhich = 0;
                        sHandCmd = false;
                        break;
                    default:
                        this.ModbusRTU_DecodeCallback("D00", msgByte);
                        break;
                }
            }
            else
            {
                this.ModbusRTU_DecodeCallback("CE0", msgByte);
            }

        }
        //--------------------------定时器相关----------------------------
        private void initTimer()
        {
            // A 20 ms period with AutoReset, so Elapsed keeps running on thread pool threads until
            // the timer is disabled.
            this.vTimer = new System.Timers.Timer(20);
            this.vTimer.Elapsed += this.myTime20ms_Task;
            this.vTimer.AutoReset = true;
            this.vTimer.Enabled = true;
        }
        private void myTime20ms_Task(Object source, ElapsedEventArgs e)
        {
            this.scanModbusSlaveDevice();
        }
        /// <summary>
        /// Called every tick. A pending manual command pauses it; otherwise sScanDelayTime counts
        /// ticks, and each time it reaches sScanTimeThr one read goes out for slave sScanWhich,
        /// moving sScanStep from 0 to 3 and then on to the next slave.
        /// </summary>
        private void scanModbusSlaveDevice()
        {
            if (!sStartModbusWork)
                return;
            if (!myUartFy.IsOpen)
                return;
            if (sHandCmd)
            {
                sScanWaitTime++;
                if (sScanWaitTime > 200)
                {
                    sHandCmd = false;
                }
                return;
            }
            if (mListDeviceNode == null || mListDeviceNode.Count < 1)
                return;
            // Puts the index back to 0 when the list has shrunk or the last slave has been passed.
            if (sScanWhich >= mListDeviceNode.Count)
                sScanWhich = 0;
            sScanDelayTime++;
            if (sScanDelayTime < sScanTimeThr)
                return;
            sScanDelayTime = 0;
            // Built from the current slave's address; each read below starts at coil or register 0
            // with the configured count.
            PRIVEZO.VelnefenModbusLib xModbusLib = new PRIVEZO.VelnefenModbusLib((byte)mListDeviceNode[sScanWhich].xSlaveAddr, 0);
            switch (sScanStep)
            {
                case 0:
                    sScanStep++;
                    // A zero count jumps to the next read within the same tick, so the next
                    // nonzero read goes out at once; e.g. coils 0, discrete 0 and holding 10 send
                    // function 3 on the tick that began at step 0.
                    if (mListDeviceNode[sScanWhich].xCoilLen == 0)
                        goto case 1;
                    // Stores the address so msgDecode accepts this slave's reply.
                    sTempSlaveAddr = mListDeviceNode[sScanWhich].xSlaveAddr;
                    byte[] sendBuf1 = xModbusLib.makeModbusRtu_Packaget(
                         01, 0x0000, mListDeviceNode[sScanWhich].xCoilLen, null, 0);
                    myUartFy.Write(sendBuf1, 0, sendBuf1.Length);
                    break;
                case 1:
                    sScanStep++;
                    if (mListDeviceNode[sScanWhich].xDiscLen == 0)
                        goto case 2;
                    sTempSlaveAddr = mListDeviceNode[sScanWhich].xSlaveAddr;
                    byte[] sendBuf2 = xModbusLib.makeModbusRtu_Packaget(
                         02, 0x0000, mListDeviceNode[sScanWhich].xDiscLen, null, 0);
                    myUartFy.Write(sendBuf2, 0, sendBuf2.Length);
                    break;
                case 2:
                    sScanStep++;
                    if (mListDeviceNode[sScanWhich].xHoldingRegLen == 0)
                        goto case 3;
                    sTempSlaveAddr = mListDeviceNode[sScanWhich].xSlaveAddr;
                    byte[] sendBuf3 = xModbusLib.makeModbusRtu_Packaget(
                         0x03,
                            0x0000,
                            mListDeviceNode[sScanWhich].xHoldingRegLen,
                            null,
                            0);
                    myUartFy.Write(sendBuf3, 0, sendBuf3.Length);
                    break;
                case 3:
                    sScanStep++;
                    // Step 3 always finishes the slave; with no input registers this tick sends
                    // nothing, and the next slave starts at the following poll.
                    if (mListDeviceNode[sScanWhich].xInputRegLen == 0)
                    {
                        sScanStep = 0;
                        sScanWhich++;
                        break;
                    }
                    sTempSlaveAddr = mListDeviceNode[sScanWhich].xSlaveAddr;
                    byte[] sendBuf4 = xModbusLib.makeModbusRtu_Packaget(
                         4, 0x0000, mListDeviceNode[sScanWhich].xInputRegLen, null, 0);
                    myUartFy.Write(sendBuf4, 0, sendBuf4.Length);
                    sScanStep = 0;
                    sScanWhich++;

                    break;
                default:
                    sScanWhich = 0;
                    break;
            }

        }

    }
}
