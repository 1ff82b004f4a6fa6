#!/bin/sh
# Builds the Linux stand-ins for ntdll.dll and kernel32.dll into stubs/winapi/out/.
set -eu
cd "$(dirname "$0")"
mkdir -p out
for name in ntdll kernel32; do
    gcc -std=c11 -O2 -Wall -Wextra -Wno-unused-parameter -Wno-unused-function -fPIC -shared \
        -fvisibility=hidden -o "out/$name.dll" "$name.c"
done
