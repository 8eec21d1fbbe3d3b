#!/usr/bin/env bash
# Starts Sydavo Exchange on http://127.0.0.1:5000 with all it needs: PostgreSQL and Redis
# (scripts/services.sh), the payment gateway and Jibit stand-in on http://127.0.0.1:5090, and the
# seed (schema, banks, the users of the SeedUsers settings). Ctrl+C stops both.
set -euo pipefail
cd "$(dirname "$0")/.."

bash scripts/services.sh
dotnet build Sydavo.slnx -nologo -v q

dotnet stubs/PaymentAndJibitStandIn/bin/Debug/net10.0/PaymentAndJibitStandIn.dll &
trap 'kill $! 2>/dev/null' EXIT

cd 003_SydavoExchangeAPI/src/Sydavo.Exchange.API
ASPNETCORE_ENVIRONMENT="${ASPNETCORE_ENVIRONMENT:-Development}" dotnet run --no-build -- /seed
