#!/usr/bin/env bash
# Installs (from Debian, when missing) and starts on loopback what Sydavo needs: PostgreSQL, with
# the role of the connection strings (sydavo/sydavo), and Redis.
set -euo pipefail

if ! command -v redis-server >/dev/null || ! command -v pg_ctlcluster >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends postgresql redis-server >/dev/null
fi

redis-cli -h 127.0.0.1 ping >/dev/null 2>&1 || redis-server --bind 127.0.0.1 --port 6379 --dir /tmp --daemonize yes >/dev/null

read -r version cluster _ < <(pg_lsclusters --no-header)
pg_ctlcluster "$version" "$cluster" start 2>/dev/null || true
until pg_isready -h 127.0.0.1 -q; do sleep 1; done
su postgres -c "psql -qtAc \"SELECT 1 FROM pg_roles WHERE rolname = 'sydavo'\"" | grep -q 1 \
    || su postgres -c "psql -qc \"CREATE ROLE sydavo LOGIN CREATEDB PASSWORD 'sydavo'\""
