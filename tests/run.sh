#!/bin/bash
# Installs what the tests need on Debian (as root), starts MariaDB, creates the test database,
# its user and the ODBC DSN BackEndTests that the tests' card configurations name, then builds
# and runs the tests under Xvfb. Running it again is harmless.
set -e
cd "$(dirname "$0")/.."
export DEBIAN_FRONTEND=noninteractive
apt-get update
apt-get install -y mono-complete mariadb-server unixodbc odbc-mariadb xvfb xauth
service mariadb start
mariadb -e "CREATE DATABASE IF NOT EXISTS backend_tests;
  CREATE USER IF NOT EXISTS 'backend'@'localhost' IDENTIFIED BY 'backend';
  GRANT ALL ON backend_tests.* TO 'backend'@'localhost';"
grep -q '^\[BackEndTests\]' /etc/odbc.ini || cat >> /etc/odbc.ini <<'INI'
[BackEndTests]
Driver=MariaDB Unicode
Server=localhost
Database=backend_tests
User=backend
Password=backend
INI
xvfb-run -a dotnet test tests/BackEnd.Tests.csproj
