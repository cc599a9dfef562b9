/*
 * Static byte and text helpers: hex characters to nibble values and back, bytes listed as text,
 * and the Modbus RTU CRC-16 that frame builders append and the receive path checks.
 */
using System;

namespace uartMD_Dll
{
    static public class MY_DataChange
    {
        /// <summary>
        /// Writes the first len bytes as decimal numbers, each followed by a comma, e.g. {1, 255}
        /// gives "1,255,"; a len above msg.Length throws.
        /// </summary>
        static public string byteArray_String(byte[] msg, int len)
        {
            string tempReMsg = "";
            for (int i = 0; i < len; i++)
            {
                tempReMsg += msg[i];
                tempReMsg += ",";
            }
            return tempReMsg;
        }
        /// <summary>
        /// Reads the first two characters as one hex byte, e.g. "3F" gives 3 shifted to 0x30 plus
        /// 15 = 0x3F; a bad first digit only zeroes the high nibble, a bad second digit makes the
        /// whole result 0, and fewer than two characters throws.
        /// </summary>
        static public byte HexToByte(String temp)
        {
            byte returnByte = 0;
            char ch = temp[0];
            char cl = temp[1];
            if ((ch >= 'A') && (ch <= 'F'))
            {
                returnByte = (byte)(ch - 'A' + 10);
            }
            else if ((ch >= '0') && (ch <= '9'))
            {
                returnByte = (byte)(ch - '0');
            }
            else if ((ch >= 'a') && (ch <= 'f'))
            {
                returnByte = (byte)(ch - 'a' + 10);
            }
            else returnByte = 0;
            returnByte <<= 4;
            if ((cl >= 'A') && (cl <= 'F'))
            {
                returnByte += (byte)(cl - 'A' + 10);
            }
            else if ((cl >= '0') && (cl <= '9'))
            {
                returnByte += (byte)(cl - '0');
            }
            else if ((cl >= 'a') && (cl <= 'f'))
            {
                returnByte += (byte)(cl - 'a' + 10);
            }
            else returnByte = 0;
            return returnByte;
        }

        /// <summary>
        /// Maps one ASCII hex digit in either case to 0 to 15; any other byte gives 0.
        /// </summary>
        static public byte AsciiToBCD_Low(byte tData)
        {
            byte cl = 0;
            if ((tData >= 'A') && (tData <= 'F'))
            {
                cl = (byte)(tData - 'A' + 10);
            }
            else if ((tData >= '0') && (tData <= '9'))
            {
                cl = (byte)(tData - '0');
            }
            else if ((tData >= 'a') && (tData <= 'f'))
            {
                cl = (byte)(tData - 'a' + 10);
            }
            else cl = 0;
            return cl;
        }
        /// <summary>
        /// Turns one nibble into its upper-case hex digit, e.g. 11 gives 'B'; values over 15 give
        /// the NUL char.
        /// </summary>
        static public char HexByte_Char(byte tData)
        {
            if (tData > 0x0f) return (char)0;
            if (tData < 0x0a)
            {
                return (char)(tData + '0');
            }
            else
            {
                return (char)(tData - 0x0a + 'A');
            }
        }

        /// <summary>
        /// CRC-16/MODBUS: start at 0xFFFF, xor in each byte, then for each of its 8 bits shift
        /// right and xor 0xA001 when the dropped bit was 1; the bytes of "123456789" give 0x4B37.
        /// Callers send and compare it low byte first.
        /// </summary>
        static public int CRCCalc(byte[] msgBuf, int len)
        {
            int iCrc = 0xffff;
            for (int i = 0; i < len; i++)
            {
                iCrc ^= msgBuf[i];
                for (byte j = 0; j < 8; j++)
                {
                    int flag = iCrc & 0x0001;
                    iCrc >>= 1;
                    iCrc &= 0x7fff;
                    if (flag == 1) iCrc ^= 0xa001;
                    iCrc &= 0xffff;
                }
            }
            return iCrc;
        }


    }
}
