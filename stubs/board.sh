#!/usr/bin/env bash
# Makes the virtual serial port /dev/ttyACM<n> and runs a board stand-in (stubs/Board) on the other
# end of the cable, in the foreground; socat ends with it. Usage: stubs/board.sh <n> <trim|elev|flaps>
here=$(cd "$(dirname "$0")" && pwd)
peer=/tmp/calmenix-board$1
socat pty,raw,echo=0,link=/dev/ttyACM$1 pty,raw,echo=0,link=$peer &
socat=$!
trap 'kill $socat 2>/dev/null' EXIT
while [ ! -e $peer ]; do sleep 0.05; done
dotnet "$here/Board/bin/Debug/net10.0/Board.dll" "$2" $peer
