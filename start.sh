#!/bin/bash
# Starts the updater against the device stand-in (stubs/); under xvfb-run when there is no display.
# HIDSTUB_UNITS (default 2), HIDSTUB_DIR and HIDSTUB_FAULT set up the stand-in's units (stubs/hidstub.c).
here=$(cd "$(dirname "$0")" && pwd)
export LD_LIBRARY_PATH="$here/stubs/lib" PATH="$here/stubs/lib:$PATH" MONO_IOMAP=all
export HIDSTUB_UNITS="${HIDSTUB_UNITS:-2}" HIDSTUB_DIR="${HIDSTUB_DIR:-$(mktemp -d)}"
echo "units keep what they receive in $HIDSTUB_DIR"
app="$here/002_App/bin/Debug/net48/App.exe"
if [ -z "$DISPLAY" ]; then exec xvfb-run -a -s "-screen 0 1024x768x24" mono "$app"; else exec mono "$app"; fi
