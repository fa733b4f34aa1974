#!/usr/bin/env bash
# Builds and runs all tests. Installs the servers the tests use when absent (outside the
# repository), starts them on this machine, and stops them afterwards.
set -euo pipefail
cd "$(dirname "$0")/.."
SERVERS=${SKIPPER_SERVERS:-/opt/skipper-servers}
WORK=$(mktemp -d)
PIDS=()
cleanup() { for pid in "${PIDS[@]}"; do kill "$pid" 2>/dev/null || true; done; rm -rf "$WORK"; }
trap cleanup EXIT
free_port() { python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }
wait_for() { for _ in $(seq 120); do curl -sf "$1" >/dev/null && return 0; sleep 0.5; done; echo "no answer from $1" >&2; return 1; }

# Signal K server with its sample NMEA 0183 data.
if [ ! -x "$SERVERS/node_modules/.bin/signalk-server" ]; then
  mkdir -p "$SERVERS"
  (cd "$SERVERS" && npm install --no-audit --no-fund signalk-server@2.23.0)
fi
SK_PORT=$(free_port)
mkdir -p "$WORK/signalk"
PORT=$SK_PORT "$SERVERS/node_modules/.bin/signalk-server" -c "$WORK/signalk" --sample-nmea0183-data > "$WORK/signalk.log" 2>&1 &
PIDS+=($!)
wait_for "http://127.0.0.1:$SK_PORT/signalk"
export SIGNALK_ADDRESS="127.0.0.1:$SK_PORT"

dotnet build Skipper.sln -nologo -v q
dotnet test Skipper.sln --no-build -nologo
