#!/bin/bash
# Starts a PostgreSQL 15 server on 127.0.0.1:55432 if none answers there (installing Debian's
# postgresql where it is missing), creates the database "pedidos" and loads stubs/schema.sql,
# which empties every table. Run as root: initdb and pg_ctl run as the postgres user.
set -e
cd "$(dirname "$0")"
PORT=55432
DATA=/var/tmp/pedidos-pgdata
BIN=/usr/lib/postgresql/15/bin
if [ ! -x $BIN/initdb ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
if ! $BIN/pg_isready -q -h 127.0.0.1 -p $PORT; then
  if [ ! -f $DATA/PG_VERSION ]; then
    mkdir -p $DATA && chown postgres: $DATA
    su postgres -c "$BIN/initdb -D $DATA -U postgres --auth=trust" >/dev/null
  fi
  su postgres -c "$BIN/pg_ctl -D $DATA -l $DATA/server.log -w -o '-p $PORT -k /tmp -c listen_addresses=127.0.0.1' start" >/dev/null
fi
PSQL="$BIN/psql -h 127.0.0.1 -p $PORT -U postgres -q -v ON_ERROR_STOP=1"
$PSQL -tAc "SELECT 1 FROM pg_database WHERE datname = 'pedidos'" | grep -q 1 || $PSQL -c "CREATE DATABASE pedidos"
PGOPTIONS="-c client_min_messages=warning" $PSQL -d pedidos -f stubs/schema.sql
echo "PostgreSQL ready on 127.0.0.1:$PORT, database pedidos"
