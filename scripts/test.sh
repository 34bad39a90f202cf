#!/usr/bin/env bash
# Builds the solution and runs the tests on a clean checkout.
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build RemoteVault.sln
dotnet test RemoteVault.sln --no-build
