#!/usr/bin/env bash
# Builds the library, the program, its tests and the library's example, then runs all the tests:
# the C# tests (they create forms: run this under xvfb-run -a where there is no display) and the
# page scripts' tests under node.
set -euo pipefail
cd "$(dirname "$0")"
dotnet test SolveTra.sln
cd tests/js
npm ci --no-audit --no-fund
node --test
