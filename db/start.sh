#!/bin/bash
# Starts MariaDB on 127.0.0.1 (port CENSUS_DB_PORT, default 3307) with its data in a temp folder,
# and loads common/dts.sql and then each db/<database>.sql into a new database of that name, for the user census@localhost.
set -e
cd "$(dirname "$0")"
DIR=${CENSUS_DB_DIR:-${TMPDIR:-/tmp}/census-mariadb}
PORT=${CENSUS_DB_PORT:-3307}
if ! mariadb-admin --socket="$DIR/mysqld.sock" -uroot ping >/dev/null 2>&1; then
  rm -rf "$DIR" && mkdir -p "$DIR"
  mariadb-install-db --no-defaults --datadir="$DIR/data" --user=root --auth-root-authentication-method=normal >/dev/null
  mariadbd --no-defaults --datadir="$DIR/data" --socket="$DIR/mysqld.sock" --pid-file="$DIR/mysqld.pid" \
    --port="$PORT" --bind-address=127.0.0.1 --user=root --log-error="$DIR/error.log" &
  for i in $(seq 60); do mariadb-admin --socket="$DIR/mysqld.sock" -uroot ping >/dev/null 2>&1 && break; sleep 0.5; done
fi
for f in *.sql; do
  db=${f%.sql}
  mariadb --socket="$DIR/mysqld.sock" -uroot -e "DROP DATABASE IF EXISTS $db; CREATE DATABASE $db;
    CREATE USER IF NOT EXISTS census@localhost; GRANT ALL ON $db.* TO census@localhost;"
  cat common/dts.sql "$f" | mariadb --socket="$DIR/mysqld.sock" -uroot --init-command="SET sql_mode='MSSQL'" "$db"
done
mariadb --socket="$DIR/mysqld.sock" -uroot census_def -e "INSERT INTO tblSettings VALUES ('WebSessionPath', '$PWD')"
echo "MariaDB on 127.0.0.1:$PORT, databases: $(ls *.sql | sed 's/\.sql//' | tr '\n' ' ')"
