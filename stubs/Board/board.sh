#!/usr/bin/env bash
# Puts the board stand-in on a pty linked as /dev/tty.usbserial-NAME (where the studio lists its
# ports), or connects it to a networked driver listening on 127.0.0.1:PORT; or puts the Dynamixel
# motor bus stand-in on a pty.
#   board.sh usb NAME [board options]     board.sh net PORT [board options]
#   board.sh dynamixel NAME [--ids 1,2] [--protocol 1|2]
# Board options: --version V --mac HEX12 --uid HEX --board SOLAR --cmd-src N --cmd-cfg LEN,BUF,SYNC,BITS
#   --stop-button B,D --relay 0|1|2 --bridge-mac HEX12 --peer "mac=..;uid=..;relay=2"
# Lines written to /tmp/board-NAME.control reach the studio as the board's own (BOOT, err..., req...).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
program=Board
[ "${1:-}" = dynamixel ] || [ "${2:-}" = DynamixelBus ] && program=DynamixelBus
project=$here/../$program
dll=$(ls "$project"/bin/*/net10.0/$program.dll 2>/dev/null | head -n 1 || true)
[ -n "$dll" ] || { dotnet build -c Release "$project" >/dev/null; dll=$project/bin/Release/net10.0/$program.dll; }
if [ "${1:-}" = "--exec" ]; then
  mapfile -t options < "$3"
  exec dotnet "$dll" "${options[@]}"
fi
mode=$1 target=$2
shift 2
control=/tmp/board-$target.control
rm -f "$control" && mkfifo "$control"
printf '%s\n' --control "$control" "$@" > /tmp/board-$target.args
case $mode in
  usb) exec socat PTY,link=/dev/tty.usbserial-$target,raw,echo=0 EXEC:"$0 --exec Board /tmp/board-$target.args" ;;
  net) exec socat TCP:127.0.0.1:$target,retry=60,interval=1 EXEC:"$0 --exec Board /tmp/board-$target.args" ;;
  dynamixel) exec socat PTY,link=/dev/tty.usbserial-$target,raw,echo=0 EXEC:"$0 --exec DynamixelBus /tmp/board-$target.args" ;;
  *) echo "usage: board.sh usb NAME|net PORT [options]" >&2; exit 2 ;;
esac
