#!/usr/bin/env bash
# Installs what is missing (Mono, libgdiplus, Xvfb, dosfstools and mtools from Debian's packages),
# builds the stand-ins in stubs/ and USB Scrub, then runs all tests under Xvfb.
# With --no-tests it stops after the build.
set -euo pipefail
cd "$(dirname "$0")"
export PATH="$PATH:/usr/sbin:/sbin"

if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v mkfs.fat >/dev/null || ! command -v mcopy >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel libmono-system-windows-forms4.0-cil libgdiplus xvfb dosfstools mtools
fi

mkdir -p stubs/lib
gcc -shared -fPIC -O2 -Wall -o stubs/lib/libkernel32.so stubs/kernel32.c
gcc -shared -fPIC -O2 -Wall -o stubs/lib/libdevmgr.so stubs/devmgr.c
dotnet build src/USBScrub/USBScrub.csproj -nologo -v q

if [ "${1:-}" != "--no-tests" ]; then
    export LD_LIBRARY_PATH="$PWD/stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" MONO_IOMAP=all
    xvfb-run -a dotnet test tests/USBScrub.Tests/USBScrub.Tests.csproj -nologo
fi
