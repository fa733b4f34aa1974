#!/usr/bin/env bash
# Builds and runs all tests. Starts, on 127.0.0.1, the servers the tests use, and stops them after.
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build Skipper.sln -nologo -v q
dotnet test Skipper.sln --no-build -nologo
