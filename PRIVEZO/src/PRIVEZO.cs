/*
 * Builds Modbus RTU and TCP request frames for one device and turns received replies into events.
 * A caller builds a frame with a make method, sends it elsewhere, and passes the received bytes to
 * a decode method. That method checks address, length and function (and, for RTU, the CRC), then
 * raises the RTU or TCP event with the function code, the payload and its length. The device
 * address and transaction number set in the constructor are shared by every builder and decoder.
 * MY_DataChange supplies the CRC used by both the RTU builder and the RTU checker, plus helpers
 * that turn bytes into text and text into bytes.
 */
using System;

namespace PRIVEZO
{
    /// <summary>
    /// Builds Modbus RTU and TCP request frames for one device address and parses replies. The
    /// address and TCP transaction number are fixed at construction.
    /// </summary>
    public class VelnefenModbusLib
    {
        public delegate void MDTCP_EventHandler(byte cmd, byte[] msg, int len); // 定义委托类型
        public delegate void MDRTU_EventHandler(byte cmd, byte[] msg, int len); // 定义委托类型
        /// <summary>
        /// Starts with an empty handler so the decoders can invoke it without a null check; the
        /// event accessors below add and remove subscribers on this field.
        /// </summary>
        private VelnefenModbusLib.MDTCP_EventHandler mMDTCP_Event = delegate { }; //声明一个委托对象
        public event VelnefenModbusLib.MDTCP_EventHandler mMDTCP_EventCallback
        {
            add { this.mMDTCP_Event += value; }
            remove { this.mMDTCP_Event -= value; }
        }
        /// <summary>
        /// Same pattern as the TCP delegate: the empty initial handler makes calls from
        /// decodeModbusRtuMsg safe when no one has subscribed.
        /// </summary>
        private VelnefenModbusLib.MDRTU_EventHandler mMDRTU_Event = delegate { }; //声明一个委托对象
        public event VelnefenModbusLib.MDRTU_EventHandler mMDRTU_EventCallback
        {
            add { this.mMDRTU_Event += value; }
            remove { this.mMDRTU_Event -= value; }
        }
        private byte deviceAddr;      // 设备地址
        private ushort packageNum;    // 包序号
        /// <summary>
        /// tempAddr is written as the RTU address byte and the TCP unit id, and tempNum becomes the
        /// transaction number in every TCP frame this instance builds.
        /// </summary>
        public VelnefenModbusLib(byte tempAddr, ushort tempNum)     // 构造函数
        {
            deviceAddr = tempAddr;
            packageNum = tempNum;
        }

        #region MODBUS RTU
        /// <summary>生成Modbus　Package包数组。
        /// 生成Modbus　Package包数组。
        /// </summary>
        public byte[] makeModbusRtu_Packaget(int cmdTe, int addrTe, int lenTe, byte[] msgBuf, int msgLen)
        {
            // Frames are assembled in a 300-byte scratch array and then copied out at their final
            // length, so any frame longer than 300 bytes throws IndexOutOfRangeException. The
            // layout is address, function, big-endian fields, then two CRC bytes.
            byte[] sendBuffer = new byte[300];
            ushort len = 0;
            sendBuffer[len++] = deviceAddr;
            int i;
            // An unlisted cmdTe writes nothing here, so the result is only the address and the
            // CRC, three bytes.
            switch (cmdTe)
            {
                case 0x01:
                case 0x02:
                case 0x03:
                case 0x04:
                case 0x42: // read
                    sendBuffer[len++] = (byte)(cmdTe & 0xFF);
                    sendBuffer[len++] = (byte)((addrTe >> 8) & 0xFF);
                    sendBuffer[len++] = (byte)(addrTe & 0xFF);
                    sendBuffer[len++] = (byte)((lenTe >> 8) & 0xFF);
                    sendBuffer[len++] = (byte)(lenTe & 0xFF);
                    break;
                case 0x05:
                case 0x06:
                case 0x41: //write
                    sendBuffer[len++] = (byte)(cmdTe & 0xFF);
                    sendBuffer[len++] = (byte)((addrTe >> 8) & 0xFF);
                    sendBuffer[len++] = (byte)(addrTe & 0xFF);
                    // A msgLen of 1 means msgBuf carries the two-byte value. Any other msgLen
                    // leaves only the function and the address in the body.
                    if (msgLen == 1)         // 只发开关标志, 不发长度和数据
                    {
                        sendBuffer[len++] = msgBuf[0];
                        sendBuffer[len++] = msgBuf[1];
                    }
                    break;
                case 0x0f:
                case 0x43:
                    sendBuffer[len++] = (byte)(cmdTe & 0xFF);
                    sendBuffer[len++] = (byte)((addrTe >> 8) & 0xFF);
                    sendBuffer[len++] = (byte)(addrTe & 0xFF);
                    sendBuffer[len++] = (byte)((lenTe >> 8) & 0xFF);
                    sendBuffer[len++] = (byte)(lenTe & 0xFF);
                    // The byte count is msgLen itself, while lenTe is the coil count in the
                    // header, so for 10 coils a caller passes lenTe 10 and msgLen 2.
                    sendBuffer[len++] = (byte)msgLen;
                    for (i = 0; i < msgLen; i++)
                        sendBuffer[len++] = msgBuf[i];
                    break;
                case 0x10:
                    sendBuffer[len++] = (byte)(cmdTe & 0xFF);
                    sendBuffer[len++] = (byte)((addrTe >> 8) & 0xFF);
                    sendBuffer[len++] = (byte)(addrTe & 0xFF);
                    sendBuffer[len++] = (byte)((lenTe >> 8) & 0xFF);
                    sendBuffer[len++] = (byte)(lenTe & 0xFF);
                    // For 0x10, msgLen counts registers: 2 registers give byte count 4 and copy
                    // msgBuf[0..3] in the order supplied.
                    sendBuffer[len++] = (byte)((msgLen << 1) & 0xFF);
                    for (i = 0; i < msgLen << 1; i++)
                        sendBuffer[len++] = msgBuf[i];
                    break;
            }
            // The CRC covers every byte written so far and is appended low byte first, which is
            // the order decodeModbusRtuMsg reads back.
            int CRC16 = MY_DataChange.CRCCalc(sendBuffer, len);
            sendBuffer[len++] = (byte)(CRC16 & 0xFF);
            sendBuffer[len++] = (byte)((CRC16 >> 8) & 0xFF);
            byte[] resultBuf = new byte[len];
            Array.Copy(sendBuffer, resultBuf, len);

            return resultBuf;
        }

        #endregion

        #region MODBUS TCP
        /// <summary>生成Modbus　Package包数组。
        /// 生成Modbus　Package包数组（）。
        /// </summary>
        public byte[] makeModbusTcp_Packaget(int cmdTe, int addrTe, int lenTe, byte[] msgBuf, int msgLen)
        {
            // The PDU is written from index 7 onward (len++ + 7) so the seven-byte header can be
            // filled in afterwards, once len, the PDU size, is known.
            byte[] sendBuffer = new byte[300];
            ushort len = 0;
            int i;
            switch (cmdTe)
            {
                case 0x01:
                case 0x02:
                case 0x03:
                case 0x04:
                case 0x28: // read 0x28
                    sendBuffer[len++ + 7] = (byte)(cmdTe & 0xFF);
                    sendBuffer[len++ + 7] = (byte)((addrTe >> 8) & 0xFF);
                    sendBuffer[len++ + 7] = (byte)(addrTe & 0xFF);
                    sendBuffer[len++ + 7] = (byte)((lenTe >> 8) & 0xFF);
                    sendBuffer[len++ + 7] = (byte)(lenTe & 0xFF);
                    break;
                case 0x05:
                case 0x06:
                case 0x29: //write   0x29
                    sendBuffer[len++ + 7] = (byte)(cmdTe & 0xFF);
                    sendBuffer[len++ + 7] = (byte)((addrTe >> 8) & 0xFF);
                    sendBuffer[len++ + 7] = (byte)(addrTe & 0xFF);
                    // Same rule as the RTU builder: value bytes are sent only when msgLen is 1,
                    // which is how makeModbusTcp_05 and makeModbusTcp_06 call it.
                    if (msgLen == 1)         // 只发开关标志, 不发长度和数据
                    {
                        sendBuffer[len++ + 7] = msgBuf[0];
                        sendBuffer[len++ + 7] = msgBuf[1];
                    }
                    break;
                case 0x0f:
                    sendBuffer[len++ + 7] = (byte)(cmdTe & 0xFF);
                    sendBuffer[len++ + 7] = (byte)((addrTe >> 8) & 0xFF);
                    sendBuffer[len++ + 7] = (byte)(addrTe & 0xFF);
                    sendBuffer[len++ + 7] = (byte)((lenTe >> 8) & 0xFF);
                    sendBuffer[len++ + 7] = (byte)(lenTe & 0xFF);
                    sendBuffer[len++ + 7] = (byte)msgLen;
                    for (i = 0; i < msgLen; i++)
                        sendBuffer[len++ + 7] = msgBuf[i];
                    break;
                case 0x10:
                case 0x33:
                    sendBuffer[len++ + 7] = (byte)(cmdTe & 0xFF);
                    sendBuffer[len++ + 7] = (byte)((addrTe >> 8) & 0xFF);
                    sendBuffer[len++ + 7] = (byte)(addrTe & 0xFF);
                    sendBuffer[len++ + 7] = (byte)((lenTe >> 8) & 0xFF);
                    sendBuffer[len++ + 7] = (byte)(lenTe & 0xFF);
                    sendBuffer[len++ + 7] = (byte)((msgLen << 1) & 0xFF);
                    for (i = 0; i < msgLen << 1; i++)
                        sendBuffer[len++ + 7] = msgBuf[i];
                    break;
            }

            // The header holds the transaction number, protocol id 0, the length of the unit id
            // plus the PDU, and the unit id. A 0x03 read has a five-byte PDU, so bytes 4 and 5
            // hold 0x0006 and the frame is 12 bytes. No CRC is added for TCP.
            sendBuffer[0] = (byte)((packageNum >> 8) & 0xFF);
            sendBuffer[1] = (byte)(packageNum & 0xFF);
            sendBuffer[2] = 0;
            sendBuffer[3] = 0;
            sendBuffer[4] = (byte)(((len + 1) >> 8) & 0xFF);
            sendBuffer[5] = (byte)((len + 1) & 0xFF);
            sendBuffer[6] = deviceAddr;
            len += 7;
            byte[] resultBuf = new byte[len];
            Array.Copy(sendBuffer, resultBuf, len);

            return resultBuf;
        }

        /// <summary>生成Modbus　Package包数组。
        /// 生成Modbus　Package包数组。
        /// </summary>
        public byte[] makeModbusTcp_05_Packaget(int addrTe, bool onoff)
        {
            byte[] sendBuf = new byte[2];
            // FF 00 switches the coil on and 00 00 switches it off. Passing msgLen 1 selects the
            // builder's two-value-byte branch.
            if (onoff)
            {
                sendBuf[0] = 0xFF;
                sendBuf[1] = 0x00;
            }
            else
            {
                sendBuf[0] = 0x00;
                sendBuf[1] = 0x00;
            }
            return makeModbusTcp_Packaget(0x05, addrTe, 1, sendBuf, 1);
        }

        /// <summary>生成Modbus　Package包数组。
        /// [06]写单个寄存器值
        /// 生成Modbus　Package包数组。
        /// </summary>
        public byte[] makeModbusTcp_06_Packaget(int addrTe, short valueRe)
        {
            byte[] sendBuf = new byte[2];
            // The value is sent high byte first; a negative value goes out in two's complement, so
            // -1 becomes FF FF.
            sendBuf[0] = (byte)((valueRe >> 8) & 0xFF);
            sendBuf[1] = (byte)(valueRe & 0xFF);
            return makeModbusTcp_Packaget(0x06, addrTe, 1, sendBuf, 1);
        }

        /// <summary>生成Modbus　Package包数组。
        /// [0F]写多个线圈
        /// 生成Modbus　Package包数组。
        /// </summary>
        public byte[] makeModbusTcp_0F_Packaget(int addrTe, int len, byte[] msgBuf)
        {
            // msgBuf.Length becomes the byte count, while len is the coil count in the header, so
            // the caller must pack the coils to match.
            return makeModbusTcp_Packaget(0x0f, addrTe, len, msgBuf, msgBuf.Length);
        }

        /// <summary>生成Modbus　Package包数组。
        /// [10]写多个寄存器
        /// 生成Modbus　Package包数组。
        /// </summary>
        public byte[] makeModbusTcp_16_Packaget(int addrTe, int len, byte[] msgBuf)
        {
            // len serves as both the register count and msgLen, so msgBuf must hold at least 2*len
            // bytes or the copy loop throws.
            return makeModbusTcp_Packaget(0x10, addrTe, len, msgBuf, len);
        }
        #endregion

        #region Modbus RTU
        /// <summary>Modbus RTU通讯数据解码。
        /// Modbus RTU通讯数据解码。
        /// </summary>
        /// <param name="msgBuf">接收数据包</param>
        /// <param name="msgLen">数据包长度 </param>
        public int decodeModbusRtuMsg(int addrTe, byte[] msgBuf, int msgLen)
        {
            // Return codes: 0 accepted, 1 wrong address or too short, 2 function above 0x80, 3 CRC
            // mismatch, 4 unsupported function.
            // msgBuf[0] is read before the length test, so msgBuf must not be empty.
            if ((deviceAddr != msgBuf[0]) || (msgLen < 4))
                return 1;
            if (msgBuf[1] > 0x80)//不支持该功能码
                return 2;
            // The CRC is computed over all but the last two bytes and compared with those two,
            // read low byte first. For a four-byte frame it covers only the address and the
            // function.
            int crc16 = MY_DataChange.CRCCalc(msgBuf, (msgLen - 2));  // CRC校验
            int crc1 = msgBuf[msgLen - 1];
            crc1 <<= 8;
            crc1 += msgBuf[msgLen - 2];
            if (crc16 != crc1)
                return 3;
            // Functions 1 to 4 and 0x41 to 0x43 pass, while 0x05 to 0x80 otherwise get 4. The CRC
            // test runs first, so a corrupt frame reports 3 whatever its function.
            if ((msgBuf[1] > 0x04) && (msgBuf[1] != 0x41) && (msgBuf[1] != 0x42) && (msgBuf[1] != 0x43))//功能码未定义
                return 4;

            return 0;
        }
        /// <summary>Modbus RTU通讯数据解码。
        /// Modbus RTU通讯数据解码。
        /// </summary>
        /// <param name="msgBuf">接收数据包</param>
        /// <param name="msgLen">数据包长度 </param>
        public void decodeModbusRtuMsg(byte[] msgBuf, int msgLen)
        {
            // Replies that the checker rejects (1 address or length, 2 exception, 3 CRC) are
            // dropped. Index 1 is the function code, index 2 the byte count, data from index 3.
            int rc = decodeModbusRtuMsg(deviceAddr, msgBuf, msgLen);
            // Code 4 is not in this list, so write acknowledgements 5, 6, 15 and 16 still reach
            // the switch below.
            if ((rc == 1) || (rc == 2) || (rc == 3))
                return;

            // The byte count at index 2 is read before its bounds check; only the read branches
            // use it.
            int n = msgBuf[2];
            byte[] tempBuffer;
            switch (msgBuf[1])
            {
                case 1:
                case 2:
                    // Requires the count, the data and two CRC bytes to fit in msgLen: for n = 2
                    // the frame must be at least 7 bytes.
                    if (3 + n + 2 > msgLen)
                        return;
                    // Each data byte expands to 8 entries, least significant bit first.
                    tempBuffer = new byte[n * 8];
                    for (int i = 0; i < n * 8; i++)
                        tempBuffer[i] = (byte)((msgBuf[3 + i / 8] >> (i % 8)) & 0x01);
                    this.mMDRTU_Event(msgBuf[1], tempBuffer, n * 8);
                    break;
                case 3:
                case 4:
                    if (3 + n + 2 > msgLen)
                        return;
                    tempBuffer = new byte[n];
                    Array.Copy(msgBuf, 3, tempBuffer, 0, n);
                    this.mMDRTU_Event(msgBuf[1], tempBuffer, n);
                    break;
                case 5:
                case 6:
                case 15:
                case 16:
                    // Listeners get only the function code, with a null buffer and length 0.
                    this.mMDRTU_Event(msgBuf[1], null, 0);
                    break;
                default:
                    break;
            }
        }
        #endregion

        #region Modbus TCP

        /// <summary>Modbus TCP通讯数据解码。
        /// Modbus TCP通讯数据解码。
        /// </summary>
        public int decodeModbusTcpMsg(int addrTe, byte[] msgBuf, int msgLen)
        {
            // Uses the same layout as the RTU check, address at index 0 and function at index 1,
            // but tests no CRC, so 3 is never returned.
            if ((deviceAddr != msgBuf[0]) || (msgLen < 4))
                return 1;
            if (msgBuf[1] > 0x80)//不支持该功能码
                return 2;
            // 0x28 is accepted before the range test that would otherwise return 4; functions up
            // to 0x04 also return 0.
            if (msgBuf[1] == 0x28)
                return 0;
            if ((msgBuf[1] > 0x04))//功能码未定义
                return 4;
            return 0;
        }
        /// <summary>Modbus TCP通讯数据解码。
        /// Modbus TCP通讯数据解码。
        /// </summary>
        /// <param name="msgBuf">接收数据包</param>
        /// <param name="msgLen">数据包长度 </param>
        public void decodeModbusTcpMsg(byte[] msgBuf, int msgLen)
        {
            // Input is a full TCP frame, with the unit id at index 6 and the function at index 7.
            // The transaction number in bytes 0 and 1 is not compared with packageNum.
            if ((msgLen < 8) || (msgBuf.Length < 8) || (deviceAddr != msgBuf[6]))
            {
                return;
            }

            int n, l;
            byte[] tempBuffer;
            // Every branch that reaches a listener invokes mMDTCP_Event, which holds an empty
            // handler, so this can be called before anyone subscribes.
            switch (msgBuf[7])
            {
                case 1:
                case 2:
                    if ((msgLen < 9) || (msgBuf.Length < 9))
                        return;
                    n = msgBuf[8];
                    // The header length must equal the unit id, function and byte count plus n
                    // data bytes; for n = 1, l must be 3 + 1 = 4.
                    l = msgBuf[4];
                    l = (l << 8) + msgBuf[5];
                    if (l != (3 + n))
                        return;
                    // Rejects a count that would run past either the stated length or the array.
                    if ((9 + n > msgLen) || (9 + n > msgBuf.Length))
                        return;

                    int value1;
                    int bitCount = n * 8;
                    tempBuffer = new byte[bitCount];
                    int index1 = 0;
                    for (int i = 0; i < n; i++)
                    {
                        // idx walks the masks 0x01 to 0x80, so output is least significant bit
                        // first within each byte; 0x03 yields 1,1,0,0,0,0,0,0.
                        int idx = 0x01;
                        value1 = msgBuf[9 + i];
                        for (int j = 0; j < 8; j++)
                        {
                            if (((idx & value1) > 0))
                                tempBuffer[index1++] = 1;
                            else
                                tempBuffer[index1++] = 0;
                            idx <<= 1;
                        }
                    }
                    if (msgBuf[7] == 0x01)
                    {
                        this.mMDTCP_Event(0x01, tempBuffer, bitCount);
                    }
                    else
                    {
                        this.mMDTCP_Event(0x02, tempBuffer, bitCount);
                    }
                    break;
                case 3:
                case 4:
                    if ((msgLen < 9) || (msgBuf.Length < 9))
                        return;
                    n = msgBuf[8];
                    l = msgBuf[4];
                    l = (l << 8) + msgBuf[5];
                    // n is a byte count, not a register count. Listeners get raw bytes with each
                    // register high byte first.
                    if (l != (3 + n))
                        return;
                    // For two registers, n = 4 and l = 7, and the frame must be at least 13 bytes.
                    if ((9 + n > msgLen) || (9 + n > msgBuf.Length))
                        return;
                    tempBuffer = new byte[n];
                    for (int i = 0; i < n; i++)
                    {
                        tempBuffer[i] = msgBuf[i + 9];
                    }
                    if (msgBuf[7] == 0x03)
                    {
                        this.mMDTCP_Event(0x03, tempBuffer, n);     //接收到读4X指令的返回信号
                    }
                    else
                    {
                        this.mMDTCP_Event(0x04, tempBuffer, n);    //接收到读3X指令的返回信号
                    }
                    break;
                // No payload is decoded, so listeners get the function code, null and 0; codes 5
                // and 15 are handled the same as 6 and 16.
                case 5:
                case 15:
                    this.mMDTCP_Event(msgBuf[7], null, 0);
                    break;
                case 6:
                case 16:
                    this.mMDTCP_Event(msgBuf[7], null, 0);
                    break;
                // Exception replies (function above 0x80) and other codes are ignored, and no
                // event is raised.
                default:
                    break;
            }
        }
        #endregion
    }

    /// <summary>
    /// Static helpers: the Modbus CRC used by the RTU builder and checker, and conversions between
    /// bytes and text.
    /// </summary>
    public static class MY_DataChange
    {
        /// <summary>将字节数组转换成字符串
        /// </summary>
        public static string byteArray_String(byte[] msg, int len)
        {
            // Each byte is written in decimal followed by a comma, including the last: {1, 255}
            // gives "1,255,". len must not exceed msg.Length.
            string result = "";

            for (int i = 0; i < len; i++)
            {
                result += msg[i].ToString();
                result += ",";
            }

            return result;
        }

        /// <summary>将字节数组转换成Hex字符串
        /// </summary>
        public static string byteArray_HexStr(byte[] msg, int len)
        {
            // Three characters per byte, two uppercase hex digits and a space, so {0x0A, 0xFF}
            // gives "0A FF " with a trailing space.
            char[] resultMsg = new char[len * 3];
            int k = 0;
            for (int i = 0; i < len; i++)
            {
                byte highData = (byte)((msg[i] >> 4) & 0x0F);
                byte lowData = (byte)(msg[i] & 0x0F);
                resultMsg[k++] = HexByte_Char(highData);
                resultMsg[k++] = HexByte_Char(lowData);
                resultMsg[k++] = ' ';
            }
            return new string(resultMsg);
        }

        /// <summary>十六进制字符串的前两个字符转换成Byte：C0转成0xC0
        /// </summary>
        public static byte HexToByte(string temp)
        {
            byte resultRe = 0;
            // Indexes 0 and 1 are read directly, so a string shorter than two characters throws
            // IndexOutOfRangeException; later characters are ignored.
            char temp1 = temp[0];
            char temp2 = temp[1];
            // 0x41 to 0x46 are 'A' to 'F' and 0x61 to 0x66 are 'a' to 'f'. For example, "c0" gives
            // 12 shifted four bits left, plus 0, which is 0xC0.
            if (0x40 < temp1 && temp1 < 0x47)
            {
                resultRe = (byte)(temp1 - 0x41 + 10);
            }
            else if ('0' <= temp1 && temp1 <= '9')
            {
                resultRe = (byte)(temp1 - 0x30);
            }
            else if (0x60 < temp1 && temp1 < 0x67)
            {
                resultRe = (byte)(temp1 - 0x61 + 10);
            }
            else
            {
                resultRe = 0;
            }
            resultRe <<= 4;
            if (0x40 < temp2 && temp2 < 0x47)
            {
                resultRe += (byte)(temp2 - 0x41 + 10);
            }
            else if ('0' <= temp2 && temp2 <= '9')
            {
                resultRe += (byte)(temp2 - 0x30);
            }
            else if (0x60 < temp2 && temp2 < 0x67)
            {
                resultRe += (byte)(temp2 - 0x61 + 10);
            }
            else
            {
                // An invalid second character zeroes the whole result, including a valid high
                // nibble, whereas an invalid first character only leaves the high nibble 0.
                resultRe = 0;
            }

            return resultRe;
        }

        /// <summary>转换成16进制
        /// </summary>
        public static byte AsciiToBCD_Low(byte tData)
        {
            // Converts one ASCII hex digit of either case to its value 0 to 15, so 'b' gives 11;
            // anything else gives 0, the same as '0'.
            byte result = 0;
            if ((tData >= 'A') && (tData <= 'F'))
            {
                result = (byte)(tData - 'A' + 10);
            }
            else if ((tData >= '0') && (tData <= '9'))
            {
                result = (byte)(tData - '0');
            }
            else if ((tData >= 'a') && (tData <= 'f'))
            {
                result = (byte)(tData - 'a' + 10);
            }
            else
            {
                result = 0;
            }

            return result;
        }

        /// <summary>将Hex字符转换成对应的1个ASCII字符
        /// </summary>
        /// <param name="tData">待转换的Hex数据</param>
        /// <returns>字符</returns>
        public static char HexByte_Char(byte tData)
        {
            // Output letters are uppercase, which is why byteArray_HexStr prints 0A rather than
            // 0a.
            if (tData > 0x0f)
            {
                return '\0'; // 非法输入数据
            }
            if (tData < 10)                     //'0'-'9'
            {
                return (char)(tData + '0');
            }
            else                                //'A'-'F'
            {
                return (char)(tData - 10 + 'A');
            }
        }

        /// <summary>CRC校验代码
        /// </summary>
        public static int CRCCalc(byte[] msgBuf, int len)
        {
            int i;
            // Modbus CRC-16: start at 0xFFFF, shift right, and XOR with the reflected polynomial
            // 0xA001 whenever a 1 bit drops out, with no final XOR. It covers len bytes from index
            // 0, and the result fits in 16 bits.
            int CRC16 = 0xFFFF;

            for (i = 0; i < len; i++)
            {
                CRC16 ^= msgBuf[i];
                for (byte j = 0; j < 8; j++)  //8
                {
                    int lowBit = CRC16 & 1;
                    CRC16 >>= 1;
                    CRC16 &= 0x7FFF;
                    if (lowBit == 1)
                        CRC16 ^= 0xa001;
                    CRC16 &= 0xFFFF;
                }
            }
            return CRC16;
        }
    }
}
