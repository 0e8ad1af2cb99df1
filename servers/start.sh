#!/bin/bash
# Starts the servers that the actions reach, on 127.0.0.1, each with its files in a temp folder:
# SMTP (Python's smtpd, printing each message to smtp.log), the LDAP directory (slapd, with directory.ldif)
# and the Google/Microsoft sign-in and Google directory server (signin.py).
set -e
cd "$(dirname "$0")"
DIR=${CENSUS_SERVERS_DIR:-${TMPDIR:-/tmp}/census-servers}
mkdir -p "$DIR"
if ! (exec 3<>/dev/tcp/127.0.0.1/2525) 2>/dev/null; then
  nohup python3 -u -m smtpd -n -c DebuggingServer 127.0.0.1:2525 >"$DIR/smtp.log" 2>&1 &
fi
if ! ldapsearch -x -H ldap://127.0.0.1:3890 -b dc=census,dc=test -s base >/dev/null 2>&1; then
  rm -rf "$DIR/ldap" && mkdir -p "$DIR/ldap/data"
  cat > "$DIR/ldap/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
pidfile $DIR/ldap/slapd.pid
moduleload back_mdb
database mdb
suffix "dc=census,dc=test"
rootdn "cn=admin,dc=census,dc=test"
rootpw census
directory $DIR/ldap/data
CONF
  slapd -f "$DIR/ldap/slapd.conf" -h ldap://127.0.0.1:3890/
  for i in $(seq 20); do ldapsearch -x -H ldap://127.0.0.1:3890 -b "" -s base >/dev/null 2>&1 && break; sleep 0.5; done
  ldapadd -x -H ldap://127.0.0.1:3890 -D cn=admin,dc=census,dc=test -w census -f directory.ldif >/dev/null
fi
if ! (exec 3<>/dev/tcp/127.0.0.1/8930) 2>/dev/null; then
  nohup python3 -u signin.py 8930 >"$DIR/signin.log" 2>&1 &
  for i in $(seq 20); do (exec 3<>/dev/tcp/127.0.0.1/8930) 2>/dev/null && break; sleep 0.2; done
fi
echo "SMTP on 127.0.0.1:2525 (messages in $DIR/smtp.log), LDAP on 127.0.0.1:3890, sign-in on 127.0.0.1:8930"
