#!/bin/sh
# Builds the native stand-ins (see winapi.c and nsis7z.c) into the given output folder, beside GarleTro.exe:
# libuser32.so, libkernel32.so, libwininet.so (one library, Mono finds each DLL name by its own file),
# libnsis7z.so and nsis7z.dll (the same library: the installer checks that nsis7z.dll is beside it).
# Usage: build.sh OUTPUT_DIR
set -e
out="$1"
if [ -z "$out" ]; then
    echo "usage: $0 OUTPUT_DIR" >&2
    exit 2
fi
here="$(cd "$(dirname "$0")" && pwd)"
mkdir -p "$out"

gcc -shared -fPIC -O2 -Wall -o "$out/libuser32.so" "$here/winapi.c" -lX11
cp "$out/libuser32.so" "$out/libkernel32.so"
cp "$out/libuser32.so" "$out/libwininet.so"

gcc -shared -fPIC -O2 -Wall -o "$out/libnsis7z.so" "$here/nsis7z.c" -larchive
cp "$out/libnsis7z.so" "$out/nsis7z.dll"
