#!/usr/bin/env bash
# Stand-in for the serial line to a Modbus slave device: socat makes a pair of linked ptys,
# /dev/ttyUSB90 for the library and a device end for the slave (or a test playing it).
# Usage: stubs/virtual-serial.sh [--slave] COMMAND...   (as root; returns COMMAND's exit code)
# With --slave, stubs/modbus_slave.py serves the device end and Modbus TCP on 127.0.0.1:5020.
set -euo pipefail
if [ -z "${VIRTUAL_SERIAL_NS:-}" ]; then
  # SerialPort.GetPortNames() lists only the ports /sys/class/tty knows; with /sys/class hidden in
  # a mount namespace of our own it lists /dev/ttyUSB* and the like, so /dev/ttyUSB90 shows up.
  export VIRTUAL_SERIAL_NS=1
  exec unshare -m bash "$0" "$@"
fi
mount -t tmpfs none /sys/class

here=$(cd "$(dirname "$0")" && pwd)
slave=0
if [ "${1:-}" = --slave ]; then slave=1; shift; fi
dir=$(mktemp -d)
pids=()
cleanup() {
  for p in "${pids[@]}"; do kill "$p" 2>/dev/null || true; done
  wait 2>/dev/null || true
  rm -rf "$dir"
}
trap cleanup EXIT

socat pty,raw,echo=0,link=/dev/ttyUSB90 pty,raw,echo=0,link="$dir/device" &
pids+=($!)
for _ in $(seq 100); do
  [ -e /dev/ttyUSB90 ] && [ -e "$dir/device" ] && break
  sleep 0.1
done
export MODBUS_PORT=/dev/ttyUSB90 MODBUS_DEVICE="$dir/device"

if [ "$slave" = 1 ]; then
  /usr/bin/python3 "$here/modbus_slave.py" "$MODBUS_DEVICE" 5020 &
  pids+=($!)
  for _ in $(seq 100); do
    # listening on 127.0.0.1:5020 (0100007F:139C, state 0A)
    grep -q ' 0100007F:139C 00000000:0000 0A ' /proc/net/tcp && break
    sleep 0.1
  done
  export MODBUS_TCP_PORT=5020
fi

"$@"
