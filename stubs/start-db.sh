#!/usr/bin/env bash
# Starts the database side for the program: PostgreSQL with the database seldenix and
# db/schema.sql loaded (and db/sample.sql with --sample), and the SQL Server stand-in
# (stubs/SqlServer, used because SQL Server can't be had on these machines) on port 1433.
# Safe to run again: with the stand-in already listening it only reloads the schema.
set -e

ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
PORT=1433
LOG=/tmp/sqlserver-standin.log
export PGPASSWORD=postgres PGOPTIONS="-c client_min_messages=warning"
PSQL=(psql -h 127.0.0.1 -U postgres -v ON_ERROR_STOP=1 -q)

SAMPLE=0
for arg in "$@"; do
    case "$arg" in
        --sample) SAMPLE=1 ;;
        *) echo "usage: $0 [--sample]" >&2; exit 2 ;;
    esac
done

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

# PostgreSQL: install and create a cluster only where the machine has none.
if ! command -v pg_ctlcluster >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
if ! listening 5432; then
    CLUSTER="$(pg_lsclusters -h | awk 'NR == 1 { print $1 " " $2 }')"
    if [ -z "$CLUSTER" ]; then
        pg_createcluster "$(ls /usr/lib/postgresql | sort -n | tail -1)" main
        CLUSTER="$(pg_lsclusters -h | awk 'NR == 1 { print $1 " " $2 }')"
    fi
    pg_ctlcluster $CLUSTER start
    for _ in $(seq 30); do listening 5432 && break; sleep 1; done
fi
if ! "${PSQL[@]}" -d postgres -c 'select 1' >/dev/null 2>&1; then
    su postgres -c "psql -q -c \"alter user postgres password 'postgres'\""
fi
if [ -z "$("${PSQL[@]}" -d postgres -tAc "select 1 from pg_database where datname = 'seldenix'")" ]; then
    "${PSQL[@]}" -d postgres -c 'create database seldenix'
fi

cd "$ROOT"
"${PSQL[@]}" -d seldenix -f db/schema.sql
if [ "$SAMPLE" = 1 ]; then
    "${PSQL[@]}" -d seldenix -f db/sample.sql
fi

# The stand-in.
if listening "$PORT"; then
    echo "SQL Server stand-in already listening on 127.0.0.1:$PORT"
    exit 0
fi
if ! BUILD="$(dotnet build -c Release -nologo -v q stubs/SqlServer/SqlServerStandIn.csproj 2>&1)"; then
    echo "$BUILD" >&2
    exit 1
fi
nohup dotnet stubs/SqlServer/bin/Release/net10.0/SqlServerStandIn.dll "$PORT" >"$LOG" 2>&1 &
for _ in $(seq 60); do
    if listening "$PORT"; then
        echo "SQL Server stand-in listening on 127.0.0.1:$PORT (log: $LOG)"
        exit 0
    fi
    sleep 1
done
echo "SQL Server stand-in did not start; see $LOG" >&2
exit 1
