#!/usr/bin/env bash
# Builds the service and its tests and runs them under Mono against MariaDB (after setting up the machine).
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/setup.sh
mariadb -u root jalnenia < tests/data/maintenance.sql
dotnet build tests/JalneNia.DataInterfaceServer.Tests/JalneNia.DataInterfaceServer.Tests.csproj -c Release -v q -nologo
cd tests/JalneNia.DataInterfaceServer.Tests/bin/Release/net48
mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" JalneNia.DataInterfaceServer.Tests.dll -noshadow
