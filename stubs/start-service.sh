#!/bin/bash
# Stand-in for the Windows service that hosts the password-sync plug-in (PriveVik.ADPwSyncService), with the
# parts it talks to started first:
#   1. builds the host (stubs/ServiceHost, which brings the library, the native stand-in and
#      CSEADPwSyncHelper.exe) and stubs/ProxyServices (dotnet build is incremental; SKIP_BUILD=1 skips it)
#   2. starts and seeds the Samba AD DC (stubs/samba-dc/start-dc.sh, seed-data.sh)
#   3. starts ProxyServices: the proxy on net.tcp://127.0.0.3:9521/OnPremRpc (PROXY1's seeded SCP URI), answering
#      $PROXY_RESULT (default Successful), and the core service on http://127.0.0.1:$CORE_PORT/ (default 9580)
#   4. runs the host in $RUN_DIR (default stubs/ServiceHost/bin/run), which holds the .cpws folder (one folder
#      whose name is the literal Windows path) and Mono's registry (registry/, MONO_REGISTRY_PATH), preset on
#      first use with the core service URL; with USERDNSDOMAIN=taldano.test USERDOMAIN=TALDANO.
# Arguments are passed on to the host (ServiceHost.exe [plug-in.dll [start arguments...]]).
# Stop with Ctrl+C, or: kill -TERM "$(cat "$RUN_DIR/start-service.pid")". ProxyServices stops with it;
# the DC keeps running (stubs/samba-dc/stop-dc.sh stops it).
# Output: the host's log and ProxyServices' lines on the terminal, also in $RUN_DIR/service-host.log and
# $RUN_DIR/proxy-services.log.
set -euo pipefail

ROOT=$(cd "$(dirname "$0")/.." && pwd)
RUN_DIR=${RUN_DIR:-$ROOT/stubs/ServiceHost/bin/run}
CORE_PORT=${CORE_PORT:-9580}
PROXY_RESULT=${PROXY_RESULT:-Successful}
HOST_EXE=$ROOT/stubs/ServiceHost/bin/Debug/net48/ServiceHost.exe
PROXY_EXE=$ROOT/stubs/ProxyServices/bin/Debug/net48/ProxyServices.exe
CPWS_DIR='C:\Windows\System32\config\systemprofile\AppData\Local\ZENMEZO_Education_Systems\'
SETTINGS_DIR=$RUN_DIR/registry/LocalMachine/software/zenmezo/trinidad/cloud

listening() {  # something accepts connections on $1 (address/port)
    (exec 9<>"/dev/tcp/$1") 2>/dev/null
}

if [ "${SKIP_BUILD:-}" != 1 ]; then
    echo "== build"
    dotnet build "$ROOT/stubs/ServiceHost/ServiceHost.csproj" -nologo -v q
    dotnet build "$ROOT/stubs/ProxyServices/ProxyServices.csproj" -nologo -v q
fi

echo "== Samba AD DC"
bash "$ROOT/stubs/samba-dc/start-dc.sh"
bash "$ROOT/stubs/samba-dc/seed-data.sh"

for address in 127.0.0.1/5999 127.0.0.3/9521 "127.0.0.1/$CORE_PORT"; do
    if listening "$address"; then
        echo "$address is already in use (another start-service.sh?)" >&2
        exit 1
    fi
done

echo "== run folder $RUN_DIR"
mkdir -p "$RUN_DIR/$CPWS_DIR" "$SETTINGS_DIR"
if [ ! -f "$SETTINGS_DIR/values.xml" ]; then
    printf '<values>\n<value name="url"\ntype="string">http://127.0.0.1:%s/</value>\n</values>\n' "$CORE_PORT" >"$SETTINGS_DIR/values.xml"
fi
export MONO_REGISTRY_PATH=$RUN_DIR/registry
echo $$ >"$RUN_DIR/start-service.pid"

HOST_PID=""
PROXY_PID=""
cleanup() {
    trap - INT TERM
    if [ -n "$HOST_PID" ] && kill -0 "$HOST_PID" 2>/dev/null; then
        kill -TERM "$HOST_PID"
        wait "$HOST_PID" || true
    fi
    exec 3>&-  # ProxyServices ends when its stdin closes
    if [ -n "$PROXY_PID" ]; then
        for _ in $(seq 1 20); do kill -0 "$PROXY_PID" 2>/dev/null || break; sleep 0.25; done
        kill -TERM "$PROXY_PID" 2>/dev/null || true
        wait "$PROXY_PID" 2>/dev/null || true
    fi
    rm -f "$RUN_DIR/proxy.stdin" "$RUN_DIR/start-service.pid"
}
trap cleanup EXIT

echo "== ProxyServices"
rm -f "$RUN_DIR/proxy.stdin"
mkfifo "$RUN_DIR/proxy.stdin"
mono "$PROXY_EXE" --uri net.tcp://127.0.0.3:9521/OnPremRpc --result "$PROXY_RESULT" --core-port "$CORE_PORT" <"$RUN_DIR/proxy.stdin" \
    > >(tee -i "$RUN_DIR/proxy-services.log") 2>&1 &
PROXY_PID=$!
exec 3>"$RUN_DIR/proxy.stdin"
for _ in $(seq 1 120); do
    grep -q '^listening' "$RUN_DIR/proxy-services.log" 2>/dev/null && break
    kill -0 "$PROXY_PID" 2>/dev/null || { echo "ProxyServices ended" >&2; exit 1; }
    sleep 0.25
done
grep -q '^listening' "$RUN_DIR/proxy-services.log" || { echo "ProxyServices did not start listening" >&2; exit 1; }

echo "== ServiceHost (stop with Ctrl+C or kill -TERM $$)"
cd "$RUN_DIR"
USERDNSDOMAIN=taldano.test USERDOMAIN=TALDANO mono "$HOST_EXE" "$@" > >(tee -i "$RUN_DIR/service-host.log") 2>&1 &
HOST_PID=$!
trap 'kill -TERM "$HOST_PID" 2>/dev/null || true' INT TERM
status=0
while kill -0 "$HOST_PID" 2>/dev/null; do
    wait "$HOST_PID" && status=0 || status=$?
done
exit "$status"
