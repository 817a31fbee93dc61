#!/usr/bin/env bash
# Starts the stand-in server and the stand-in Outlook with the add-in and the sample mailbox.
# Extra arguments go to the server stand-in (e.g. --min_version 2.0.0).
set -euo pipefail
cd "$(dirname "$0")"
PORT="${PORT:-5000}"

dotnet build Zalnenia.slnx -nologo -v q
mkdir -p run
[ -f run/mailbox.json ] || cp stubs/Outlook/mailbox.sample.json run/mailbox.json

dotnet stubs/ZalneniaServer/bin/Debug/net10.0/ZalneniaServer.dll --urls "http://127.0.0.1:$PORT" \
    --seed stubs/ZalneniaServer/seed.json "$@" > run/server.log 2>&1 &
SERVER=$!
trap 'kill $SERVER' EXIT

export ZALNENIA_API_URL="http://127.0.0.1:$PORT"
export PUSHER_URL="ws://127.0.0.1:$PORT"
XVFB=""
if [ -z "${DISPLAY:-}" ]; then XVFB="xvfb-run -a"; fi
$XVFB mono src/bin/Debug/net48/Outlook.exe run/mailbox.json
