#!/bin/bash
# Starts Dovecot's POP3 server on 127.0.0.1 (port CENSUS_POP3_PORT, default 11110) with its own config file,
# for the users helpdesk and test (password secret), each with a maildir under CENSUS_POP3_DIR/mail/<user>/Maildir.
# Mail dropped into a Maildir/new folder is in that user's POP3 box. Mail processes run as nobody.
set -e
DIR=${CENSUS_POP3_DIR:-${TMPDIR:-/tmp}/census-pop3}
PORT=${CENSUS_POP3_PORT:-11110}
if [ -f "$DIR/run/master.pid" ] && kill -0 "$(cat "$DIR/run/master.pid")" 2>/dev/null; then
  echo "Dovecot POP3 on 127.0.0.1:$PORT, maildirs in $DIR/mail"; exit 0
fi
rm -rf "$DIR" && mkdir -p "$DIR/run"
for u in helpdesk test; do
  echo "$u:{PLAIN}secret" >> "$DIR/passwd"
  mkdir -p "$DIR/mail/$u/Maildir/new" "$DIR/mail/$u/Maildir/cur" "$DIR/mail/$u/Maildir/tmp"
done
chown -R nobody:nogroup "$DIR/mail"
cat > "$DIR/dovecot.conf" <<CONF
protocols = pop3
listen = 127.0.0.1
base_dir = $DIR/run
state_dir = $DIR/run
log_path = $DIR/dovecot.log
ssl = no
disable_plaintext_auth = no
default_internal_user = dovecot
default_login_user = dovenull
passdb {
  driver = passwd-file
  args = $DIR/passwd
}
userdb {
  driver = static
  args = uid=nobody gid=nogroup home=$DIR/mail/%u
}
mail_location = maildir:~/Maildir
service pop3-login {
  inet_listener pop3 {
    port = $PORT
  }
}
service anvil {
  chroot =
}
service stats {
  chroot =
}
CONF
dovecot -c "$DIR/dovecot.conf" >"$DIR/start.log" 2>&1 || { cat "$DIR/start.log"; exit 1; }
echo "Dovecot POP3 on 127.0.0.1:$PORT, maildirs in $DIR/mail"
