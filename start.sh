#!/usr/bin/env bash
# Starts USB Scrub with the stand-ins in stubs/ and their sample data: a fresh copy of the sample
# device list (Run deletes lines from it) and three sample drive files of random bytes, in
# $USBSCRUB_SAMPLE (default /tmp/usbscrub-sample). Arguments go to the program: /image opens the
# Create Image dialog at start. Without a display it runs under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
exe=src/USBScrub/bin/Debug/net48/USBScrub.exe
[ -f "$exe" ] && [ -f stubs/lib/libdevmgr.so ] && [ -f stubs/lib/libkernel32.so ] || bash build.sh --no-tests

sample="${USBSCRUB_SAMPLE:-/tmp/usbscrub-sample}"
mkdir -p "$sample"
cp stubs/devices.txt "$sample/devices.txt"
head -c $((4 * 1048576 + 123456)) /dev/urandom > "$sample/PhysicalDrive0"
head -c $((6 * 1048576 + 5000)) /dev/urandom > "$sample/PhysicalDrive1"
head -c $((2 * 1048576 + 512)) /dev/urandom > "$sample/PhysicalDrive2"

export USBSCRUB_DEVICES="$sample/devices.txt" USBSCRUB_DRIVES="$sample" MONO_IOMAP=all
export LD_LIBRARY_PATH="$PWD/stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
if [ -n "${DISPLAY:-}" ]; then
    exec mono "$exe" "$@"
fi
exec xvfb-run -a mono "$exe" "$@"
