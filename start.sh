#!/usr/bin/env bash
# Starts the program on this machine: the chat API replacement on http://localhost:5100 and the
# UI on http://localhost:5000, pointed at it. The LiveKit server cannot run here, so the UI loads
# the stand-in from stubs/livekit in place of the livekit-client package's script.
set -euo pipefail
cd "$(dirname "$0")"

(cd Zalbero.UI && npm install --no-audit --no-fund)
# wwwroot/lib is filled by npm and not tracked; the stand-in joins it before the build lists the
# static files.
mkdir -p Zalbero.UI/wwwroot/lib/livekit-standin
cp stubs/livekit/livekit-client.umd.js Zalbero.UI/wwwroot/lib/livekit-standin/
dotnet build stubs/ZalberoApi
dotnet build Zalbero.UI

dotnet run --no-build --project stubs/ZalberoApi -- --urls http://localhost:5100 &
api=$!
trap 'kill $api' EXIT
dotnet run --no-build --project Zalbero.UI -- \
    --ChatApiUrl=http://localhost:5100/ \
    --LiveKitClientScript=lib/livekit-standin/livekit-client.umd.js
