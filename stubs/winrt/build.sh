#!/usr/bin/env bash
# Builds the OCR stand-in (stand-in for Windows' OCR engine) into stubs/winrt/bin with Mono's mcs:
# Windows.dll and System.Runtime.WindowsRuntime.dll, which WinOcr loads through MONO_PATH.
# mscorlib names System.Runtime.WindowsRuntime a friend under the framework's public key, so that
# assembly is delay-signed with the public key taken from Mono's own mscorlib (Mono checks no
# signature), and Windows.dll, which it references, is too.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p bin
sn -q -e /usr/lib/mono/4.5/mscorlib.dll bin/framework.pub
sign=(-keyfile:bin/framework.pub -delaysign+)
mcs -nologo -target:library "${sign[@]}" -out:bin/Windows.dll Windows.cs
mcs -nologo -target:library "${sign[@]}" -r:bin/Windows.dll -out:bin/System.Runtime.WindowsRuntime.dll WindowsRuntime.cs
