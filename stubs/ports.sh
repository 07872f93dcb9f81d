#!/usr/bin/env bash
# Runs a command with the virtual serial ports /dev/ttyACM0 to /dev/ttyACM7 as the only serial ports:
# in a private mount namespace, a tmpfs over /sys/class/tty holds only their entries, so .NET lists
# just those of them that exist when it asks, and never the machine's own /dev/ttyS0. The modem-line
# shim (shim.c, built here when missing or older) is preloaded, and CAP_SYS_ADMIN is dropped, since
# root may open a port that is already held, which a real port refuses.
# Usage: stubs/ports.sh COMMAND [ARG...]
here=$(cd "$(dirname "$0")" && pwd)
if [ ! "$here/shim.so" -nt "$here/shim.c" ]; then
  gcc -shared -fPIC -o "$here/shim.so" "$here/shim.c" -ldl || exit 1
fi
exec unshare -m sh -c 'mount -t tmpfs tmpfs /sys/class/tty &&
  for n in 0 1 2 3 4 5 6 7; do mkdir -p /sys/class/tty/ttyACM$n/device/tty; done && exec "$@"' \
  sh setpriv --bounding-set -sys_admin -- env LD_PRELOAD="$here/shim.so" "$@"
