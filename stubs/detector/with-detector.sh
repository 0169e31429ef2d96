#!/usr/bin/env bash
# Runs COMMAND... with the detector stand-in (detector.py) reachable as the serial port
# /dev/ttyDC0, which SerialPort.GetPortNames() lists on Linux: in a private mount namespace
# (as root), a tmpfs over /sys/class/tty holds ttyDC0/device/tty. The stand-in is stopped and
# the link removed afterwards, also when COMMAND fails; exits with COMMAND's status.
set -u
if [ "${WITH_DETECTOR_INSIDE:-}" != 1 ]; then
  WITH_DETECTOR_INSIDE=1 exec unshare -m --propagation private "$0" "$@"
fi
here=$(cd "$(dirname "$0")" && pwd)
port=/dev/ttyDC0
pty_file=$(mktemp)
python3 "$here/detector.py" > "$pty_file" &
detector=$!
trap 'kill $detector 2>/dev/null; rm -f "$port" "$pty_file"' EXIT
for _ in $(seq 100); do [ -s "$pty_file" ] && break; sleep 0.1; done
[ -s "$pty_file" ] || { echo "with-detector: the stand-in did not start" >&2; exit 1; }
ln -sfn "$(cat "$pty_file")" "$port"
mount -t tmpfs tmpfs /sys/class/tty
mkdir -p /sys/class/tty/ttyDC0/device/tty
"$@"
