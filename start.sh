#!/bin/bash
# Starts LanviLia here: inside the lab network (stubs/lab) with the device stand-in's devices
# (stubs/DeviceStandIn/devices.txt), on $DISPLAY, or on a new Xvfb when there is none. As root.
# Extra arguments go to LanviLia, e.g. ./start.sh --lang tr
set -e
cd "$(dirname "$0")"
dotnet build stubs/DeviceStandIn/DeviceStandIn.csproj -v q -nologo
stubs/lab up
ip netns exec lanvilia mono stubs/DeviceStandIn/bin/Debug/net48/DeviceStandIn.exe run stubs/DeviceStandIn/devices.txt &
devices=$!
trap 'kill $devices; stubs/lab down' EXIT
# The Language menu starts a new LanviLia and closes this one: wait for the last one to close.
run="mono src/bin/Debug/net48/LanviLia.exe --sim --sim-hid 50001,50002,50003 $*
     while pgrep -f LanviLia.exe | grep -qvxE \"\$\$|\$PPID\"; do sleep 1; done"
if [ -n "$DISPLAY" ]; then
    ip netns exec lanvilia bash -c "$run"
else
    ip netns exec lanvilia xvfb-run -a -s '-screen 0 1400x900x24' bash -c "$run"
fi
