#!/usr/bin/env bash
# Builds the solution and runs the tests on a clean checkout. It first installs and starts, on
# loopback only, the local stand-ins the tests talk to, and stops them when the tests end:
#   S3-compatible storage  -> moto's server (Python package moto)
#   Azure Blob storage     -> Azurite (npm package azurite)
#   MySQL / MariaDB        -> MariaDB from Debian (mariadb-server, mariadb-client)
#   PostgreSQL             -> PostgreSQL from Debian (postgresql)
#   SQL Server, sqlcmd     -> stubs/sqlcmd
#   Task Scheduler         -> stubs/schtasks (on PATH)
set -euo pipefail
cd "$(dirname "$0")/.."
ROOT="$PWD"
TOOLS="$ROOT/.tools"
RUN="$(mktemp -d)"
PIDS=()

cleanup() {
    for pid in "${PIDS[@]}"; do kill "$pid" 2>/dev/null || true; done
    wait "${PIDS[@]}" 2>/dev/null || true
    rm -rf "$RUN"
}
trap cleanup EXIT

free_port() { python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1",0)); print(s.getsockname()[1])'; }

wait_for_port() {
    for _ in $(seq 1 60); do
        if python3 -c "import socket,sys; socket.create_connection(('127.0.0.1',$1),1)" 2>/dev/null; then return 0; fi
        sleep 0.5
    done
    echo "service on port $1 did not start" >&2
    return 1
}

mkdir -p "$TOOLS"

if ! command -v mariadbd >/dev/null || ! command -v mysqldump >/dev/null || ! ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server mariadb-client postgresql >/dev/null
fi

# moto's server needs flask_cors, which only Debian serves for this Python: unpack its package.
if [ ! -d "$TOOLS/flask-cors/usr/lib/python3/dist-packages/flask_cors" ]; then
    (cd "$RUN" && apt-get download python3-flask-cors >/dev/null 2>&1 || { apt-get update -qq && apt-get download python3-flask-cors; })
    dpkg -x "$RUN"/python3-flask-cors_*.deb "$TOOLS/flask-cors"
fi

if [ ! -x "$TOOLS/node_modules/.bin/azurite-blob" ]; then
    npm install --prefix "$TOOLS" --no-audit --no-fund --silent azurite@3.35.0
fi

# One self-signed certificate for both servers; the test process trusts it through SSL_CERT_FILE.
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=localhost" \
    -keyout "$RUN/key.pem" -out "$RUN/cert.pem" \
    -addext "subjectAltName=DNS:localhost,DNS:devstoreaccount1.blob.localhost,IP:127.0.0.1" \
    -addext "basicConstraints=critical,CA:TRUE" 2>/dev/null
grep -q "devstoreaccount1.blob.localhost" /etc/hosts || echo "127.0.0.1 devstoreaccount1.blob.localhost" >> /etc/hosts

S3_PORT="$(free_port)"
PYTHONPATH="$TOOLS/flask-cors/usr/lib/python3/dist-packages" \
    python3 -m moto.server -H 127.0.0.1 -p "$S3_PORT" --ssl-cert "$RUN/cert.pem" --ssl-key "$RUN/key.pem" \
    >"$RUN/moto.log" 2>&1 &
PIDS+=($!)

AZURE_PORT="$(free_port)"
"$TOOLS/node_modules/.bin/azurite-blob" --blobHost 127.0.0.1 --blobPort "$AZURE_PORT" \
    --cert "$RUN/cert.pem" --key "$RUN/key.pem" --location "$RUN/azurite" --silent --skipApiVersionCheck \
    >"$RUN/azurite.log" 2>&1 &
PIDS+=($!)

# MariaDB with a test user that has a password, and a small database.
MYSQL_PORT="$(free_port)"
mariadb-install-db --no-defaults --datadir="$RUN/mysql" --user=root >"$RUN/mysql-install.log" 2>&1
mariadbd --no-defaults --datadir="$RUN/mysql" --socket="$RUN/mysql.sock" --port="$MYSQL_PORT" \
    --bind-address=127.0.0.1 --user=root --pid-file="$RUN/mysql.pid" --log-error="$RUN/mysql.err" >"$RUN/mysql.out" 2>&1 &
PIDS+=($!)

# PostgreSQL runs as its own user, in a cluster of its own.
PG_PORT="$(free_port)"
PGBIN="$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)"
PGDIR="$(mktemp -d)"
chown postgres:postgres "$PGDIR"
chmod 755 "$PGDIR"
as_postgres() { runuser -u postgres -- "$@"; }
as_postgres "$PGBIN/initdb" -D "$PGDIR/data" -U postgres --auth-local=trust --auth-host=scram-sha-256 >"$RUN/pg-init.log"
as_postgres "$PGBIN/pg_ctl" -D "$PGDIR/data" -l "$PGDIR/log" -w -o "-p $PG_PORT -k $PGDIR -c listen_addresses=127.0.0.1" start >/dev/null
trap 'as_postgres "$PGBIN/pg_ctl" -D "$PGDIR/data" -m fast stop >/dev/null 2>&1 || true; rm -rf "$PGDIR"; cleanup' EXIT

wait_for_port "$S3_PORT"
wait_for_port "$AZURE_PORT"
wait_for_port "$MYSQL_PORT"

mariadb --no-defaults -S "$RUN/mysql.sock" -u root -e "
    CREATE USER 'rvtest'@'127.0.0.1' IDENTIFIED BY 'rv-pass';
    GRANT ALL PRIVILEGES ON *.* TO 'rvtest'@'127.0.0.1';
    CREATE DATABASE rvshop;
    CREATE TABLE rvshop.rv_orders (id INT PRIMARY KEY, item VARCHAR(40));
    INSERT INTO rvshop.rv_orders VALUES (1, 'lamp');"
for sql in "CREATE USER rvtest PASSWORD 'rv-pass' SUPERUSER" "CREATE DATABASE rvshop OWNER rvtest"; do
    as_postgres psql -h "$PGDIR" -p "$PG_PORT" -U postgres -qc "$sql"
done
PGPASSWORD=rv-pass psql -h 127.0.0.1 -p "$PG_PORT" -U rvtest -d rvshop -qc \
    "CREATE TABLE rv_orders (id INT PRIMARY KEY, item TEXT); INSERT INTO rv_orders VALUES (1, 'lamp');"

export SSL_CERT_FILE="$RUN/cert.pem"
export RV_TEST_S3_ENDPOINT="localhost:$S3_PORT"
export RV_TEST_AZURE_ENDPOINT="blob.localhost:$AZURE_PORT"
export RV_TEST_MYSQL_PORT="$MYSQL_PORT" RV_TEST_MYSQLDUMP="$(command -v mysqldump)"
export RV_TEST_PG_PORT="$PG_PORT" RV_TEST_PG_DUMP="$PGBIN/pg_dump"
export RV_TEST_SQLCMD="$ROOT/stubs/sqlcmd"
export PATH="$ROOT/stubs:$PATH"

dotnet build RemoteVault.sln
dotnet test RemoteVault.sln --no-build
