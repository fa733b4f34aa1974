#!/usr/bin/env bash
# Builds and runs all tests. Installs the servers the tests use when absent (outside the
# repository), starts them on 127.0.0.1, and stops them afterwards.
set -euo pipefail
cd "$(dirname "$0")/.."
SERVERS=${SKIPPER_SERVERS:-${XDG_CACHE_HOME:-$HOME/.cache}/skipper-servers}
WORK=$(mktemp -d)
PIDS=()
cleanup() { for pid in "${PIDS[@]}"; do kill "$pid" 2>/dev/null || true; done; rm -rf "$WORK"; }
trap cleanup EXIT
free_port() { python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }
wait_for() { for _ in $(seq 120); do curl -s -o /dev/null "$1" && return 0; sleep 0.5; done; echo "no answer from $1" >&2; return 1; }

dotnet build Skipper.sln -nologo -v q

# Signal K server with its sample NMEA 0183 data, and the signalk-to-influxdb2 plug-in configured.
if [ ! -x "$SERVERS/node_modules/.bin/signalk-server" ]; then
  mkdir -p "$SERVERS"
  (cd "$SERVERS" && npm install --no-audit --no-fund signalk-server@2.23.0)
fi
if [ ! -d "$SERVERS/signalk-config/node_modules/signalk-to-influxdb2" ]; then
  mkdir -p "$SERVERS/signalk-config"
  echo '{"name":"signalk-server-config","version":"0.0.1","description":"test configuration","repository":{},"license":"Apache-2.0"}' > "$SERVERS/signalk-config/package.json"
  (cd "$SERVERS/signalk-config" && npm install --no-audit --no-fund signalk-to-influxdb2)
fi
cp -r "$SERVERS/signalk-config" "$WORK/signalk"
mkdir -p "$WORK/signalk/plugin-config-data"
cat > "$WORK/signalk/plugin-config-data/signalk-to-influxdb2.json" <<'JSON'
{"enabled": true, "configuration": {"influxes": [{"url": "http://localhost:8086", "token": "plugin-token", "org": "boat", "bucket": "signalk", "writeOptions": {"batchSize": 5000, "flushInterval": 1000, "maxRetries": 0}, "resolution": 0}]}}
JSON
SK_PORT=$(free_port)
PORT=$SK_PORT "$SERVERS/node_modules/.bin/signalk-server" -c "$WORK/signalk" --sample-nmea0183-data > "$WORK/signalk.log" 2>&1 &
PIDS+=($!)
export SIGNALK_ADDRESS="127.0.0.1:$SK_PORT"

# InfluxDB 1 from Debian, with a temporary configuration and data folder.
if ! command -v influxd >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq influxdb >/dev/null
fi
INFLUX1_PORT=$(free_port)
cat > "$WORK/influxdb.conf" <<CONF
reporting-disabled = true
bind-address = "127.0.0.1:$(free_port)"
[meta]
  dir = "$WORK/influxdb/meta"
[data]
  dir = "$WORK/influxdb/data"
  wal-dir = "$WORK/influxdb/wal"
[http]
  bind-address = "127.0.0.1:$INFLUX1_PORT"
  log-enabled = false
[monitor]
  store-enabled = false
CONF
influxd -config "$WORK/influxdb.conf" > "$WORK/influxdb.log" 2>&1 &
PIDS+=($!)
export INFLUXDB1_ADDRESS="http://127.0.0.1:$INFLUX1_PORT"

# The InfluxDB 2 stand-in of stubs/InfluxDb2.
INFLUX2_PORT=$(free_port)
export INFLUXDB2_ADDRESS="http://127.0.0.1:$INFLUX2_PORT" INFLUXDB2_TOKEN="stand-in-token"
dotnet stubs/InfluxDb2/bin/Debug/net10.0/InfluxDb2.dll --urls "$INFLUXDB2_ADDRESS" --token "$INFLUXDB2_TOKEN" > "$WORK/influxdb2.log" 2>&1 &
PIDS+=($!)

wait_for "http://$SIGNALK_ADDRESS/signalk"
wait_for "$INFLUXDB1_ADDRESS/ping"
wait_for "$INFLUXDB2_ADDRESS/health"

status=0
dotnet test Skipper.sln --no-build -nologo 2>&1 | tee "$WORK/test.log" || status=$?
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\).*/\2 passed, \1 failed/p' "$WORK/test.log"
exit $status
