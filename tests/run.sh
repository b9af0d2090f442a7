#!/usr/bin/env bash
# The test command: database up and fresh (example/setup-db.sh), then every test.
set -euo pipefail
cd "$(dirname "$0")/.."
bash example/setup-db.sh
dotnet test Bpm.DynamicQL.slnx
