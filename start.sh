#!/bin/sh
# Builds SignApp when needed and starts it on the current DISPLAY (see README.md).
cd "$(dirname "$0")"
app=src/bin/Release/net48
if [ ! -f $app/SignApp.exe ] || [ -n "$(find src stubs -newer $app/SignApp.exe -type f ! -path '*/bin/*' ! -path '*/obj/*')" ]; then
    dotnet build src -c Release -v q -nologo || exit 1
fi
cd $app && MONO_IOMAP=all exec mono SignApp.exe
