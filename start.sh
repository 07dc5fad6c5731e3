#!/usr/bin/env bash
# Starts BioUpdate here as its users run it, against the stand-ins (run as root):
#   bash start.sh [debug|develop|lcd|testfr]
# Inside the "bioupd" namespace: the update server (updates.example), a serial IC1020FR, the four
# serial Texas units, a Texas unit already in DFU mode, a BIx12-LCD and an IC1020FRT, all listed in
# the IncubatorFinder's unit file ($INCUBATOR_UNITS; edit it while the program runs to add or drop
# units). Their state, flash and received images are kept under /tmp/bu.
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
RUN=/tmp/bu
NS="ip netns exec bioupd"
[ -f out/BioUpdate.exe ] || bash build.sh
bash netns.sh
mkdir -p $RUN/lmdfu
export LMDFU_DIR=$RUN/lmdfu INCUBATOR_UNITS=$RUN/incubators.txt DISPLAY=${DISPLAY:-:0}
trap 'kill $(jobs -p) 2>/dev/null' EXIT
[ -f $RUN/www/Incubators/firmware.dat ] || python3 stubs/updates/make_updates.py out/FirmwareTool.exe $RUN/www/Incubators
$NS python3 -m http.server 80 --bind 127.0.0.1 --directory $RUN/www >/dev/null 2>&1 &
socat pty,raw,echo=0,link=$RUN/FR EXEC:"python3 stubs/units/fr_unit.py --flash $RUN/FR.flash --state $RUN/FR.json" &
i=0
for model in IC1020FRLC ICminiBIO ICNanoBIO ICminiPRO; do
  python3 stubs/units/texas_unit.py $model $RUN/T$i $RUN/T$i.json &
  i=$((i + 1))
done
[ -f $LMDFU_DIR/dfu0 ] || head -c 262144 /dev/zero > $LMDFU_DIR/dfu0
$NS python3 stubs/units/net_unit.py 127.0.0.21 IC1020FRLCD AABBCCDDEE21 --screen $RUN/lcd-card --image $RUN/lcd-image.bin &
$NS python3 stubs/units/net_unit.py 127.0.0.22 IC1020FRT AABBCCDDEE22 --serial 006 --image $RUN/frt-image.bin &
printf '%b' "IC1020FR\tUSB\t$RUN/FR\nIC1020FRLC\tUSB\t$RUN/T0\nICminiBIO\tUSB\t$RUN/T1\nICNanoBIO\tUSB\t$RUN/T2\n" \
  "ICminiPRO\tUSB\t$RUN/T3\nICminiBIO\tUSB\tDFU\nIC1020FRLCD\tIP\t127.0.0.21-----AABBCCDDEE21\n" \
  "IC1020FRLCD\tIP\t127.0.0.22-----AABBCCDDEE22\n" > $INCUBATOR_UNITS
sleep 1
cd out
$NS env MONO_IOMAP=all LD_PRELOAD=$ROOT/out/ptyserial.so mono BioUpdate.exe "$@"
