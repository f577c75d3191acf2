#!/usr/bin/env bash
# Installs Debian's mariadb-server if missing, starts it, creates the database and its user,
# and loads the schema shipped in 008_MySql. Safe to run again and again; CENTRAL_DB_FRESH=1
# drops the database first (the test command does, for its test database).
set -e
here=$(cd "$(dirname "$0")/.." && pwd)
DB_NAME=${CENTRAL_DB_NAME:-central}
DB_USER=${CENTRAL_DB_USER:-central}
DB_PASS=${CENTRAL_DB_PASSWORD:-central}
if ! command -v mariadbd >/dev/null 2>&1 && ! command -v mysqld >/dev/null 2>&1; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq
  apt-get install -y -qq mariadb-server >/dev/null
fi
if ! mariadb-admin ping >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld 2>/dev/null || true
  if [ ! -d /var/lib/mysql/mysql ]; then mariadb-install-db --user=mysql >/dev/null; fi
  (mariadbd-safe --user=mysql >/dev/null 2>&1 &)
  for i in $(seq 1 60); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi
if [ "${CENTRAL_DB_FRESH:-0}" = 1 ]; then mariadb -e "DROP DATABASE IF EXISTS \`$DB_NAME\`"; fi
mariadb -e "CREATE DATABASE IF NOT EXISTS \`$DB_NAME\` CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS '$DB_USER'@'localhost' IDENTIFIED BY '$DB_PASS';
CREATE USER IF NOT EXISTS '$DB_USER'@'127.0.0.1' IDENTIFIED BY '$DB_PASS';
GRANT ALL ON *.* TO '$DB_USER'@'localhost';
GRANT ALL ON *.* TO '$DB_USER'@'127.0.0.1';"
mariadb "$DB_NAME" < "$here/008_MySql/schema.sql"
