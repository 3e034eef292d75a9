#!/bin/bash
# Builds everything (the device stand-in, the library, the program and its tests) and runs the tests
# under xvfb-run against the stand-in. Prints xunit's summary; exits non-zero when a test fails.
set -e
here=$(cd "$(dirname "$0")" && pwd)
cd "$here"
mkdir -p stubs/lib
gcc -shared -fPIC -O2 -o stubs/lib/libhid.so stubs/hidstub.c -lpthread
ln -sf libhid.so stubs/lib/libsetupapi.so
ln -sf libhid.so stubs/lib/libkernel32.so
mkdir -p "stubs/lib/http:"
ln -sf ../../browser "stubs/lib/http:/www.firmware-vendor.example"
dotnet build tests/App.Tests/App.Tests.csproj -nologo -v q
runner="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
LD_LIBRARY_PATH="$here/stubs/lib" PATH="$here/stubs/lib:$PATH" MONO_IOMAP=all \
    xvfb-run -a -s "-screen 0 1024x768x24" mono "$runner" tests/App.Tests/bin/Debug/net48/App.Tests.dll -noshadow "$@"
