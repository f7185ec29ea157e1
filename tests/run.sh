#!/usr/bin/env bash
# Builds everything, makes and trusts the stand-in's certificate, starts the platform stand-in and
# runs the tests against it.
set -eu
cd "$(dirname "$0")/.."
dotnet build EventsFeederImporter.slnx
sh stubs/PlatformStandIn/make-cert.sh
dotnet build stubs/PlatformStandIn
dotnet stubs/PlatformStandIn/bin/Debug/net10.0/PlatformStandIn.dll > /tmp/platform-standin.log 2>&1 &
standin=$!
trap 'kill $standin 2>/dev/null || true' EXIT
for i in $(seq 1 60); do curl -s -o /dev/null http://127.0.0.1:8400/control/messages && break; sleep 1; done
dotnet test tests/EventsFeederImporter.Tests --no-build --logger "console;verbosity=normal" "$@"
