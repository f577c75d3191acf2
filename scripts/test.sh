#!/usr/bin/env bash
# Builds everything and runs all tests on a clean checkout: MariaDB first (scripts/mariadb.sh,
# on the test database central_test), then the solution build, then the xunit project.
set -e
cd "$(dirname "$0")/.."
CENTRAL_DB_NAME=central_test CENTRAL_DB_FRESH=1 bash scripts/mariadb.sh
export CENTRAL_MYSQL="server=127.0.0.1;port=3306;database=central_test;user=central;password=central"
dotnet build Central.sln
dotnet test tests/Central.Tests.csproj --no-build "$@"
