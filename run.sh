#!/usr/bin/env bash
# Starts ColorRegUtil with its stand-ins (stubs/): the stand-in printer on a loopback address
# (PRINTER_ADDRESS, 127.0.0.2 unless set) at port 9100, answering as the sample device folder
# stubs/sample/USB001, which is also reachable as USB port USB001. The printer stops when the
# window closes.
set -e
cd "$(dirname "$0")"
address=${PRINTER_ADDRESS:-127.0.0.2}
make -s -C stubs
dotnet build ColorRegUtil/ColorRegUtil.csproj -nologo -v q
stubs/printer "$address" 9100 stubs/sample/USB001 &
trap "kill $!" EXIT
export WINIOLIB_DEVICES="$PWD/stubs/sample" LD_LIBRARY_PATH="$PWD/stubs"
cd ColorRegUtil/bin/Debug/net48
mono ColorRegUtil.exe
