#!/bin/sh
# Stand-in for a serial line with the device on it: builds the cable's stand-in (ptyline.so, for
# LD_PRELOAD) when it is missing, then starts socat with a pty at PTY whose far end is the device
# stand-in (device.py) answering the version given. Not needed on a PC with a real serial port.
# usage: serial.sh PTY [MAJOR MINOR REVISION HARDWARE]; with no version it only builds ptyline.so.
here=$(cd "$(dirname "$0")" && pwd)
[ -f "$here/ptyline.so" ] || gcc -shared -fPIC -o "$here/ptyline.so" "$here/ptyline.c" -ldl || exit 1
[ $# -ge 5 ] || exit 0
exec socat PTY,link="$1",raw,echo=0 EXEC:"python3 $here/device.py $2 $3 $4 $5"
