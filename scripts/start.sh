#!/usr/bin/env bash
# Starts the service on http://localhost:8080/ and https://localhost:8443/ (after setting up the machine).
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/setup.sh
exec mono src/bin/Release/net48/JalneNia.DataInterfaceServer.exe
