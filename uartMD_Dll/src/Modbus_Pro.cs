/*
 * Builds Modbus request frames for one device address and checks replies from it.
 * makeModbusRtu_Packaget writes the address, the PDU and the CRC from MY_DataChange.CRCCalc.
 * makeModbusTcp_Packaget writes the same PDU after a 7-byte header that carries packageNum, with
 * no CRC. The two decode methods return a numeric status and raise no events.
 */
using System;

namespace uartMD_Dll
{
    class Modbus_Pro
    {
        /// <summary>
        /// Written as the first RTU byte and as the TCP unit id; replies must carry it in byte 0.
        /// </summary>
        private byte deviceAddr;
        /// <summary>
        /// Put big-endian into the first two TCP header bytes as the transaction id; RTU frames do
        /// not use it.
        /// </summary>
        private ushort packageNum;

        public Modbus_Pro(byte tempAddr, ushort tempNum)
        {
            deviceAddr = tempAddr;
            packageNum = tempNum;
        }

        /// <summary>
        /// Fills a 300-byte scratch buffer and returns a copy trimmed to the bytes written; a frame
        /// that would pass 300 bytes throws. An unlisted cmdTe gives only the address and the CRC,
        /// 3 bytes.
        /// </summary>
        public byte[] makeModbusRtu_Packaget(int cmdTe, int addrTe, int lenTe, byte[] msgBuf, int msgLen)
        {
            byte[] buf = new byte[300];
            UInt16 poiter = 0;
            buf[poiter++] = deviceAddr;
            switch (cmdTe)
            {
                case 1://读线圈
                case 2://离散量输入
                case 3://保持寄存器
                case 0x04://输入寄存器  
                // Read-style frame of 8 bytes: e.g. address 1, function 3, start 0, count 10 gives
                // 01 03 00 00 00 0A C5 CD.
                case 0x42:
                    buf[poiter++] = (byte)(cmdTe & 0xff);
                    buf[poiter++] = (byte)((addrTe >> 8) & 0xff);
                    buf[poiter++] = (byte)((addrTe) & 0xff);
                    buf[poiter++] = (byte)((lenTe >> 8) & 0xff);
                    buf[poiter++] = (byte)((lenTe) & 0xff);
                    break;
                case 0x05://写线圈
                case 0x06://写寄存器
                case 0x41://读寄存器
                    buf[poiter++] = (byte)(cmdTe & 0xff);
                    buf[poiter++] = (byte)((addrTe >> 8) & 0xff);
                    buf[poiter++] = (byte)((addrTe) & 0xff);
                    // msgLen counts values here: only msgLen 1 adds the two value bytes msgBuf[0]
                    // and msgBuf[1], so msgBuf needs two bytes; any other msgLen leaves the value
                    // out.
                    if (msgLen == 1)
                    {
                        buf[poiter++] = msgBuf[0];
                        buf[poiter++] = msgBuf[1];
                    }
                    break;
                case 0x0f://写多个线圈
                case 0x43://写多个寄存器
                    buf[poiter++] = (byte)(cmdTe & 0xff);
                    buf[poiter++] = (byte)((addrTe >> 8) & 0xff);
                    buf[poiter++] = (byte)((addrTe) & 0xff);
                    buf[poiter++] = (byte)((lenTe >> 8) & 0xff);
                    buf[poiter++] = (byte)((lenTe) & 0xff);
                    // The byte count is msgLen itself, and msgLen bytes follow.
                    buf[poiter++] = (byte)(msgLen);
                    for (int i = 0; i < msgLen; i++)
                    {
                        buf[poiter++] = (msgBuf[i]);
                    }
                    break;
                case 0x10://写多个寄存器
                    buf[poiter++] = (byte)(cmdTe & 0xff);
                    buf[poiter++] = (byte)((addrTe >> 8) & 0xff);
                    buf[poiter++] = (byte)((addrTe) & 0xff);
                    buf[poiter++] = (byte)((lenTe >> 8) & 0xff);
                    buf[poiter++] = (byte)((lenTe) & 0xff);
                    // msgLen counts registers: the byte count is msgLen * 2 and that many bytes
                    // are copied, e.g. msgLen 2 gives count 4 and four data bytes; at 128
                    // registers or more the count byte wraps.
                    buf[poiter++] = (byte)((msgLen << 1) & 0xff);
                    for (int i = 0; i < msgLen << 1; i++)
                    {
                        buf[poiter++] = (msgBuf[i]);
                    }
                    break;
            }
            int crc = MY_DataChange.CRCCalc(buf, poiter);
            // The CRC goes out low byte first, the order in which msgDecode and decodeModbusRtuMsg
            // read it back.
            buf[poiter++] = (byte)(crc & 0xff);
            buf[poiter++] = (byte)((crc >> 8) & 0xff);
            byte[] resultMsg = new byte[poiter];
            Array.Copy(buf, resultMsg, poiter);
            return resultMsg;
        }

        public byte[] makeModbusTcp_Packaget(int cmdTe, int addrTe, int lenTe, byte[] msgBuf, int msgLen)
        {
            byte[] buf = new byte[300];
            UInt16 poiter = 0;
            switch (cmdTe)
            {
                case 1://读线圈
                case 2://离散量输入
                case 3://保持寄存器
                case 0x04://输入寄存器  
                    // Postfix ++ puts each byte at the old poiter plus 7, so the PDU starts after
                    // the 7-byte header and poiter ends as the PDU length.
                    buf[poiter++ + 7] = (byte)(cmdTe & 0xff);
                    buf[poiter++ + 7] = (byte)((addrTe >> 8) & 0xff);
                    buf[poiter++ + 7] = (byte)((addrTe) & 0xff);
                    buf[poiter++ + 7] = (byte)((lenTe >> 8) & 0xff);
                    buf[poiter++ + 7] = (byte)((lenTe) & 0xff);
                    break;
                case 0x05://写线圈
                case 0x06://写寄存器
                    buf[poiter++ + 7] = (byte)(cmdTe & 0xff);
                    buf[poiter++ + 7] = (byte)((addrTe >> 8) & 0xff);
                    buf[poiter++ + 7] = (byte)((addrTe) & 0xff);
                    if (msgLen == 1)
                    {
                        buf[poiter++ + 7] = msgBuf[0];
                        buf[poiter++ + 7] = msgBuf[1];
                    }
                    break;
                case 0x0f://写多个线圈
                    buf[poiter++ + 7] = (byte)(cmdTe & 0xff);
                    buf[poiter++ + 7] = (byte)((addrTe >> 8) & 0xff);
                    buf[poiter++ + 7] = (byte)((addrTe) & 0xff);
                    buf[poiter++ + 7] = (byte)((lenTe >> 8) & 0xff);
                    buf[poiter++ + 7] = (byte)((lenTe) & 0xff);
                    buf[poiter++ + 7] = (byte)(msgLen);
                    for (int i = 0; i < msgLen; i++)
                    {
                        buf[poiter++ + 7] = (msgBuf[i]);
                    }
                    break;
                case 0x10://写多个寄存器
                    buf[poiter++ + 7] = (byte)(cmdTe & 0xff);
                    buf[poiter++ + 7] = (byte)((addrTe >> 8) & 0xff);
                    buf[poiter++ + 7] = (byte)((addrTe) & 0xff);
                    buf[poiter++ + 7] = (byte)((lenTe >> 8) & 0xff);
                    buf[poiter++ + 7] = (byte)((lenTe) & 0xff);
                    buf[poiter++ + 7] = (byte)((msgLen << 1) & 0xff);
                    for (int i = 0; i < msgLen << 1; i++)
                    {
                        buf[poiter++ + 7] = (msgBuf[i]);
                    }
                    break;
            }
            buf[0] = (byte)((packageNum >> 8) & 0xff);
            buf[1] = (byte)((packageNum >> 0) & 0xff);
            // The length field counts the unit id plus the PDU; e.g. a function 3 read has a
            // 5-byte PDU, so the length is 6 and the frame is 12 bytes.
            buf[4] = (byte)(((poiter + 1) >> 8) & 0xff);
            buf[5] = (byte)(((poiter + 1) >> 0) & 0xff);
            buf[2] = 0x00;
            buf[3] = 0x00;
            buf[6] = deviceAddr;
            poiter += 7;
            byte[] resultMsg = new byte[poiter];
            Array.Copy(buf, resultMsg, poiter);
            return resultMsg;
        }
        /// <summary>
        /// 返回0成功，1ADDR错误、2返回错误、3、CRC校验错误
        /// </summary>
        public int decodeModbusRtuMsg(int addrTe, byte[] msgBuf, int msgLen)
        {
            // msgBuf[0] is read before msgLen is tested, so msgBuf must hold at least one byte;
            // fewer than 4 bytes also gives code 1.
            if ((deviceAddr != msgBuf[0]) || (msgLen < 4))
            {
                return 1;
            }
            if (msgBuf[1] > 0x80)
            {
                return 2;
            }
            int calcCrc = MY_DataChange.CRCCalc(msgBuf,msgLen - 2);
            int recvCrc = msgBuf[msgLen - 1];
            recvCrc <<= 8; recvCrc += msgBuf[msgLen - 2];
            if (calcCrc != recvCrc)
            {
                return 3;
            }
            // Code 4, not listed in the summary above, is any function above 4 other than 0x41 to
            // 0x43, so write replies 5, 6, 0x0f and 0x10 give 4 even with a good CRC.
            if ((msgBuf[1] > 4)
                && (msgBuf[1] != 0x41) && (msgBuf[1] != 0x42) && (msgBuf[1] != 0x43))
            {
                return 4;
            }
            return 0;
        }
        /// <summary>
        /// Same address, exception and function checks as the RTU decode, with no CRC. Byte 0 is
        /// taken as the unit id, so msgBuf must start at that byte and not at the 7-byte header;
        /// 0x41 to 0x43 also give 4 here.
        /// </summary>
        public int decodeModbusTcpMsg(int addrTe, byte[] msgBuf, int msgLen)
        {
            if ((deviceAddr != msgBuf[0]) || (msgLen < 4))
            {
                return 1;
            }
            if (msgBuf[1] > 0x80)
            {
                return 2;
            }
            if (msgBuf[1] > 4)
            {
                return 4;
            }
            return 0;
        }
    }
}
