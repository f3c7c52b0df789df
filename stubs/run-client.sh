#!/bin/bash
# Starts the desktop client with the stand-ins it needs, from a launch link:
#   stubs/run-client.sh "dradelor:?token=init1&action=Initialize&host=127.0.0.1:8780"
# It lays out a fresh data folder for the web server stand-in in /tmp/dradelor-run (tokens init1,
# upload1, view1 and timedout1; set UPDATE=1 to list only a newer client version), a device folder
# for the device stand-in (holding a recorded study when the action is Upload), starts the web
# server stand-in on 127.0.0.1:8780 and runs the client (under Xvfb when there is no display).
# What the client sent is kept in /tmp/dradelor-run/data/received. Build first: dotnet build Dradelor.slnx
set -e
root="$(cd "$(dirname "$0")/.." && pwd)"
run=/tmp/dradelor-run
rm -rf "$run" && mkdir -p "$run/data/tokens" "$run/device/.device" "$run/export"
cd "$run/data"
if [ "$UPDATE" = 1 ]; then echo "5.3|5.3" > versions.txt; else echo "5.2|5.2,5.1" > versions.txt; fi
cp "$root/stubs/RPATSetup/bin/Debug/net48/RPATSetup.exe" RPATSetup.exe
mkdir -p tokens/init1/files tokens/upload1 tokens/view1 tokens/timedout1 results/R1/events
for t in init1 timedout1; do
  echo '{"ReturnCode":0,"Label":"OS","FirstCheck":"G","ReadyFile":"loaddone","ZeroFile":"Sleep.dat","ZeroNumber":512,"NumberOfNights":1,"FilesList":[{"Source":"user.dat","Destination":"Usr/user.dat","IsOverwrite":true}]}' > tokens/$t/iparm.json
  echo '<Patient><ID>P1001</ID><FirstName>Ann</FirstName><LastName>Lee</LastName></Patient>' > tokens/$t/patient.xml
done
echo "timed out" > tokens/timedout1/status.txt
echo "device settings" > tokens/init1/files/user.dat
echo '{"ReturnCode":0,"Label":"OS","FirstCheck":"G","ReadyFile":"loaddone","ZeroFile":"Sleep.dat","ZeroNumber":512,"IsZip":true,"NumNightsOffset":0,"NumNightsFile":"Nights.dat","FilesList":[{"Key":1,"Value":"Sleep.dat","IsRequired":true,"MinNumNights":1},{"Key":2,"Value":"Patient.xml","IsRequired":false,"MinNumNights":1}]}' > tokens/upload1/uparm.json
printf 'Apnea 00:10:00\n' > results/R1/events/1.zpt
python3 -c "import zipfile; z = zipfile.ZipFile('results/R1/study.zip', 'w'); z.writestr('Sleep.zzp', b'\0' * 100); z.close()"
if [[ "$1" == *action=Upload* ]]; then
  touch "$run/device/loaddone" "$run/device/.device/locked"
  head -c 2048 /dev/urandom > "$run/device/Sleep.dat"
  printf '\001' > "$run/device/Nights.dat"
fi
export DEVICE_FOLDER="$run/device" VIEWER_EDIT=Events1.zpt
mono "$root/stubs/CloudPatServer/bin/Debug/net48/CloudPatServer.exe" "$run/data" &
server=$!
trap 'kill $server' EXIT
sleep 1
client="$root/004_DradelorUI/bin/Debug/net48/DradelorUI.exe"
if [ -n "$DISPLAY" ]; then mono "$client" "$1"; else xvfb-run -a mono "$client" "$1"; fi
