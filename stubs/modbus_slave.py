# Stand-in for the Modbus slave device (no device is here): one pymodbus slave, unit 1, served
# at once as Modbus RTU on a serial path and as Modbus TCP on 127.0.0.1. pymodbus does the work.
# Usage: /usr/bin/python3 stubs/modbus_slave.py SERIAL_PATH TCP_PORT
import asyncio
import sys

from pymodbus.datastore import ModbusSequentialDataBlock, ModbusServerContext, ModbusSlaveContext
from pymodbus.server import StartAsyncSerialServer, StartAsyncTcpServer
from pymodbus.transaction import ModbusRtuFramer


def block(first):
    # 100 values from address 0; a few non-zero ones at the start so reads show data.
    return ModbusSequentialDataBlock(0, first + [0] * (100 - len(first)))


async def main(path, port):
    slave = ModbusSlaveContext(di=block([1, 0, 1, 1]), co=block([1, 1, 0, 1]),
                               hr=block([0x1234, 7, 300]), ir=block([0x0102, 42]), zero_mode=True)
    ctx = ModbusServerContext(slaves={1: slave}, single=False)
    await asyncio.gather(
        StartAsyncSerialServer(context=ctx, framer=ModbusRtuFramer, port=path, baudrate=9600),
        StartAsyncTcpServer(context=ctx, address=("127.0.0.1", port)))


if __name__ == "__main__":
    asyncio.run(main(sys.argv[1], int(sys.argv[2])))
