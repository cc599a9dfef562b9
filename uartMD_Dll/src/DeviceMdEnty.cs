/*
 * Holds one slave's polling setup: its address and how many coils, discrete inputs, input
 * registers and holding registers to read. ModbusRTU_Lib's scan reads each nonzero count starting
 * at address 0 and skips any type whose count is 0.
 */
namespace uartMD_Dll
{
    public class DeviceMdEnty
    {
        /// <summary>
        /// Slave address compared with byte 0 of each reply; ModbusRTU_Lib casts it to byte when it
        /// builds a request.
        /// </summary>
        private int iSlaveAddr;
        private int iCoilLen;
        private int iDiscLen;
        private int iInputRegLen;
        private int iHoldingRegLen;
        //------------------------------构建--------------------------------
        public DeviceMdEnty(int SlaveAddr,int CoilLen,int DiscLen,int InputRegLen,int HoldingRegLen)
        {
            iSlaveAddr= SlaveAddr;
            iCoilLen= CoilLen;
            iDiscLen= DiscLen;
            iInputRegLen= InputRegLen;
            iHoldingRegLen= HoldingRegLen;
        }

        public int xSlaveAddr { get => iSlaveAddr; set => iSlaveAddr = value; }
        public int xCoilLen { get => iCoilLen; set => iCoilLen = value; }
        public int xDiscLen { get => iDiscLen; set => iDiscLen = value; }
        public int xInputRegLen { get => iInputRegLen; set => iInputRegLen = value; }
        public int xHoldingRegLen { get => iHoldingRegLen; set => iHoldingRegLen = value; }
    }
}
