#!/usr/bin/env bash
# Builds the DPAPI stand-in under the names .NET tries for crypt32.dll and kernel32.dll on Linux.
set -euo pipefail
cd "$(dirname "$0")"
for name in crypt32 kernel32; do gcc -shared -fPIC -O2 -o "$name.dll.so" dpapi.c; done
