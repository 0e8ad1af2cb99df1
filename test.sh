#!/bin/bash
# Installs what is missing, starts the servers on 127.0.0.1, builds the solution and runs the tests.
set -e
cd "$(dirname "$0")"
need=""
for p in mono-complete mariadb-server slapd ldap-utils dovecot-pop3d; do dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"; done
if [ -n "$need" ]; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q $need
fi
bash db/start.sh
bash servers/start.sh
bash servers/pop3.sh
dotnet build Census.slnx
dotnet test tests --no-build
