#!/usr/bin/env bash
# Sets up a bare machine for the service: Mono, MariaDB (database, user, schema), the https
# certificate for localhost on port 8443 trusted by Mono, and the build.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! dpkg -s mono-complete ca-certificates-mono mariadb-server openssl >/dev/null 2>&1; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-complete ca-certificates-mono mariadb-server openssl
fi

service mariadb start >/dev/null
mariadb -u root <<'SQL'
CREATE DATABASE IF NOT EXISTS jalnenia;
CREATE USER IF NOT EXISTS 'jalnenia'@'localhost' IDENTIFIED BY 'jalnenia';
CREATE USER IF NOT EXISTS 'jalnenia'@'127.0.0.1' IDENTIFIED BY 'jalnenia';
GRANT ALL PRIVILEGES ON jalnenia.* TO 'jalnenia'@'localhost';
GRANT ALL PRIVILEGES ON jalnenia.* TO 'jalnenia'@'127.0.0.1';
SQL
mariadb -u root jalnenia < src/Database/DataInterfaceServer.sql

certs="$HOME/.config/.mono/httplistener"
if [ ! -f "$certs/8443.cer" ] || [ ! -f /usr/local/share/ca-certificates/jalnenia-localhost.crt ]; then
  mkdir -p "$certs"
  tmp=$(mktemp -d)
  openssl req -x509 -newkey rsa:2048 -nodes -keyout "$tmp/key.pem" -out "$tmp/cert.pem" -days 825 \
    -subj "/CN=localhost" -addext "subjectAltName=DNS:localhost" 2>/dev/null
  openssl x509 -in "$tmp/cert.pem" -outform DER -out "$certs/8443.cer"
  openssl rsa -in "$tmp/key.pem" -outform PVK -pvk-none -out "$certs/8443.pvk" 2>/dev/null
  cp "$tmp/cert.pem" /usr/local/share/ca-certificates/jalnenia-localhost.crt
  update-ca-certificates >/dev/null 2>&1
  rm -rf "$tmp"
fi

dotnet build src/JalneNia.DataInterfaceServer.csproj -c Release -v q -nologo
