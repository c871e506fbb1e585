#!/bin/bash
# Builds and starts the site at http://127.0.0.1:8080 with all it needs:
# MariaDB (SQL Server stand-in), the SMTP stand-in, the antivirus stand-in,
# fastcgi-mono-server4 and nginx. State and logs live in .run/. Stop with scripts/stop.sh.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
RUN="$ROOT/.run"
SITE="$ROOT/src"
mkdir -p "$RUN"
export MONO_IOMAP=all HOME="$RUN/home"
mkdir -p "$HOME"

# --- build ---
(cd "$SITE" && dotnet build -nologo -v q -clp:ErrorsOnly)

# --- MariaDB on 127.0.0.1:3306 (lower_case_table_names=1: the code names both `users` and `Users`) ---
DB="$RUN/db"
if [ ! -d "$DB/mysql" ]; then
  mkdir -p "$DB"
  mariadb-install-db --datadir="$DB" --user=root --auth-root-authentication-method=normal \
    --skip-test-db --lower-case-table-names=1 >"$RUN/db-install.log" 2>&1
fi
if ! mariadb-admin --socket="$DB/mysqld.sock" -uroot ping >/dev/null 2>&1; then
  mariadbd --datadir="$DB" --socket="$DB/mysqld.sock" --port=3306 --bind-address=127.0.0.1 --user=root \
    --lower-case-table-names=1 --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci \
    --pid-file="$DB/mysqld.pid" --log-error="$DB/mysqld.err" >/dev/null 2>&1 &
  until mariadb-admin --socket="$DB/mysqld.sock" -uroot ping >/dev/null 2>&1; do sleep 0.2; done
fi
SQL="mariadb --socket=$DB/mysqld.sock -uroot"
$SQL -e "CREATE DATABASE IF NOT EXISTS instavibe CHARACTER SET utf8mb4;
  CREATE USER IF NOT EXISTS 'instavibe'@'127.0.0.1' IDENTIFIED BY 'instavibe';
  GRANT ALL ON instavibe.* TO 'instavibe'@'127.0.0.1';"
$SQL instavibe < "$SITE/Database/schema.sql"
$SQL instavibe < "$SITE/Database/seed.sql"

# --- SMTP stand-in on 127.0.0.1:2525 with a certificate this machine trusts ---
# The certificate is made once per machine (Mono's store can't hold two with the same subject).
SMTP="$RUN/smtp"
KEYS=/etc/instavibe-smtp
mkdir -p "$SMTP" "$KEYS"
if [ ! -f "$KEYS/key.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout "$KEYS/key.pem" -out "$KEYS/cert.pem" \
    -subj "/CN=localhost" -addext "subjectAltName=DNS:localhost,IP:127.0.0.1,DNS:127.0.0.1" \
    -addext "basicConstraints=critical,CA:TRUE" >/dev/null 2>&1
fi
CERT=/usr/local/share/ca-certificates/instavibe-smtp.crt
if ! cmp -s "$KEYS/cert.pem" "$CERT"; then
  cp "$KEYS/cert.pem" "$CERT"
  update-ca-certificates >/dev/null 2>&1
fi
if [ ! -f "$SMTP/pid" ] || ! kill -0 "$(cat "$SMTP/pid")" 2>/dev/null; then
  /usr/bin/python3 "$ROOT/stubs/smtp/smtp_server.py" 2525 "$SMTP/mail" "$KEYS/cert.pem" "$KEYS/key.pem" \
    noreply@mailer.example local-smtp-password >"$SMTP/log" 2>&1 &
  echo $! > "$SMTP/pid"
fi

# --- antivirus stand-in where InstaVibe.Services.WindowsDefender looks (CommonApplicationData is /usr/share on Mono) ---
install -D -m 755 "$ROOT/stubs/defender/MpCmdRun.exe" "/usr/share/Microsoft/Windows Defender/Platform/4.18.0/MpCmdRun.exe"

# --- fastcgi-mono-server4 + nginx on 127.0.0.1:8080 ---
if [ ! -f "$RUN/fcgi.pid" ] || ! kill -0 "$(cat "$RUN/fcgi.pid")" 2>/dev/null; then
  fastcgi-mono-server4 /applications=/:"$SITE" /socket=tcp:127.0.0.1:9000 >"$RUN/fcgi.log" 2>&1 &
  echo $! > "$RUN/fcgi.pid"
fi
NG="$RUN/nginx"
mkdir -p "$NG"
cat > "$NG/nginx.conf" <<NGINX
worker_processes 1; pid $NG/nginx.pid; error_log $NG/error.log;
events { worker_connections 256; }
http {
  access_log off;
  client_body_temp_path $NG/body; fastcgi_temp_path $NG/fcgi; proxy_temp_path $NG/proxy;
  uwsgi_temp_path $NG/uwsgi; scgi_temp_path $NG/scgi;
  client_max_body_size 60m;
  fastcgi_read_timeout 300s;
  server {
    listen 127.0.0.1:8080;
    root $SITE;
    location / {
      fastcgi_pass 127.0.0.1:9000;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
    location /signalr/ {
      fastcgi_pass 127.0.0.1:9000;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_buffering off;
    }
  }
}
NGINX
if [ ! -f "$NG/nginx.pid" ] || ! kill -0 "$(cat "$NG/nginx.pid")" 2>/dev/null; then
  nginx -c "$NG/nginx.conf"
fi

# The first request compiles the views: wait for the login page.
for i in $(seq 1 180); do
  if curl -sf -o /dev/null http://127.0.0.1:8080/Account/Login; then echo "Site up at http://127.0.0.1:8080"; exit 0; fi
  sleep 1
done
echo "The site did not come up; see $RUN/fcgi.log" >&2
exit 1
