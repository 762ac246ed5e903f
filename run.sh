#!/bin/bash
# ./run.sh test    installs what is missing, builds, starts the appliance stand-in and runs the tests in Xvfb
# ./run.sh start   builds, starts the appliance stand-in and runs the configured Provisioner on $DISPLAY
# Run as root: the Provisioner writes Mono's LocalMachine registry and certificate stores.
set -euo pipefail
cd "$(dirname "$0")"
root="$PWD" port="${SOLRELIO_PORT:-8443}"
command -v mono > /dev/null && command -v xvfb-run > /dev/null && command -v cert-sync > /dev/null || { apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-complete xvfb xauth openssl; }

mkdir -p build/lib
cc -shared -fPIC -O2 -o build/lib/libnetapi32.so stubs/accounts.c
cp build/lib/libnetapi32.so build/lib/libadvapi32.so
dotnet build -c Release -v q --nologo src/SolrelioIdProvisioner.csproj
dotnet build -c Release -v q --nologo stubs/Appliance/Appliance.csproj
export SOLRELIO_STUB_STATE="$root/.state" PATH="$root/stubs/bin:$PATH" LD_LIBRARY_PATH="$root/build/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export SOLRELIO_APPLIANCE_URL="https://localhost:$port" SOLRELIO_APPLIANCE_CA="$root/build/package/solrelio-ca.pem"
mkdir -p "$SOLRELIO_STUB_STATE"

dotnet stubs/Appliance/bin/Release/net10.0/Appliance.dll --port "$port" --admin admin --password 'Segredo#2026' \
	--provisioner src/bin/Release/net48/SolrelioIdProvisioner.exe --output build/package > build/appliance.log 2>&1 &
appliance=$!
trap 'kill $appliance; wait $appliance || true; cat build/appliance.log' EXIT
for _ in $(seq 60); do grep -q "stand-in) em" build/appliance.log && break; kill -0 $appliance; sleep 1; done

case "${1:-}" in
test) rm -f "$SOLRELIO_STUB_STATE"/*.*; xvfb-run -a dotnet test -c Release --nologo tests/SolrelioIdProvisioner.Tests.csproj;;
start) mono build/package/SolrelioIdProvisioner.exe;;
*) echo "usage: ./run.sh test|start" >&2; exit 2;;
esac
