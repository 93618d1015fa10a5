#!/usr/bin/env bash
# Starts the app as it runs on this machine: the RabbitMQ broker (when it is not running yet), the
# server, fiscal printer and card reader stand-ins, and the app in the headless host in the
# foreground. What this script started is stopped again when the host ends.
set -euo pipefail
cd "$(dirname "$0")"

logs="${TMPDIR:-/tmp}/nortanor"
mkdir -p "$logs"

port_open() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

wait_for_port() {
    for _ in $(seq 1 60); do
        port_open "$1" && return 0
        sleep 1
    done
    echo "nothing answers on port $1; see $logs" >&2
    exit 1
}

pids=()
broker_started=0
stop_started() {
    for pid in "${pids[@]}"; do
        kill "$pid" 2>/dev/null || true
    done
    if [ "$broker_started" = 1 ]; then
        rabbitmqctl stop >/dev/null 2>&1 || true
    fi
}
trap stop_started EXIT

if ! port_open 5672; then
    command -v rabbitmq-server >/dev/null 2>&1 || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y rabbitmq-server; }
    setsid rabbitmq-server >"$logs/rabbitmq.log" 2>&1 &
    broker_started=1
fi

build() {
    dotnet build "$1" -v q -nologo >"$logs/build.log" 2>&1 || { cat "$logs/build.log" >&2; exit 1; }
}

build stubs/HeadlessHost/HeadlessHost.csproj
for standin in ServerStandIn FiscalPrinterStandIn CardReaderStandIn; do
    build "stubs/$standin/$standin.csproj"
    args=()
    # The server stand-in reads its data file for each request, so a change to it is served at once.
    [ "$standin" = ServerStandIn ] && args=(--data stubs/ServerStandIn/data/servers.json)
    dotnet "stubs/$standin/bin/Debug/net10.0/$standin.dll" "${args[@]}" >"$logs/$standin.log" 2>&1 &
    pids+=($!)
done

for port in 5672 5080 6001 6002; do
    wait_for_port "$port"
done
echo "stand-ins running; their output is in $logs"

dotnet stubs/HeadlessHost/bin/Debug/net10.0/HeadlessHost.dll
