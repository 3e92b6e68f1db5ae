#!/bin/bash
# Runs the example on sample data: the table SAMPLECARDS in the test database, and a card
# configuration made from cardconfig.sql with samplecard.sql's rows. Run tests/run.sh once first:
# it installs Mono, MariaDB and the ODBC driver, and sets up the database and the DSN BackEndTests.
set -e
cd "$(dirname "$0")"
service mariadb start
mariadb backend_tests < sample.sql
rm -f bin/samplecard.db
dotnet build Example.csproj
python3 -c "import sqlite3, sys; db = sqlite3.connect(sys.argv[1]); [db.executescript(open(f).read()) for f in sys.argv[2:]]; db.commit()" \
  bin/samplecard.db ../quateNia.Database/cardconfig.sql samplecard.sql
xvfb-run -a mono bin/Debug/net48/Example.exe bin/samplecard.db
