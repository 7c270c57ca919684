#!/usr/bin/env bash
# Builds, starts the update-server stand-in with the Mir3Game stand-in as the client (and PATCH_DIR,
# if given, as the patch), and starts the launcher against it from the folder /tmp/legend-run.
# Usage: stubs/run.sh [PATCH_DIR]   (under Xvfb: xvfb-run -a stubs/run.sh)
set -e
cd "$(dirname "$0")/.."
root=$PWD
dotnet build -v q
python3 stubs/update_server.py --client stubs/Mir3Game/bin/Debug/net48 ${1:+--patch "$(realpath "$1")"} &
trap "kill $!" EXIT
sleep 2
mkdir -p /tmp/legend-run && cd /tmp/legend-run
LEGEND_UPDATE_BASE=http://127.0.0.1:8765/Client/ mono "$root/src/bin/Debug/net48/LegendLauncher.exe"
