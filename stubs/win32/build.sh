#!/bin/sh
# Builds the Windows API stand-in (stubs/win32) into bin/: win32.c as libwin32.so, and a copy of
# the explorer.exe script. The start command puts stubs/win32/bin on LD_LIBRARY_PATH and PATH, the
# tests on LD_LIBRARY_PATH; Mono maps user32.dll, gdi32.dll and dwmapi.dll to libwin32.so through
# win32.dll.config, which the program's build on Linux takes as its application config.
set -e
cd "$(dirname "$0")"
mkdir -p bin
gcc -O2 -Wall -Wextra -shared -fPIC -fvisibility=hidden -o bin/libwin32.so win32.c \
    -lXcomposite -lXrender -lXext -lX11 -ldl -lpthread
cp explorer.exe bin/explorer.exe
