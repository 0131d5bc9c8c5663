#!/bin/sh
# Installs Mono (mono-devel brings the runtime, the page compiler and the class libraries), unixODBC and
# the PostgreSQL ODBC driver, starts PostgreSQL, creates the role and database `chart` and loads
# sales.sql. Running it again is harmless.
set -e
apt-get update -qq
DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel unixodbc odbc-postgresql postgresql >/dev/null
pg_ctlcluster 15 main status >/dev/null || pg_ctlcluster 15 main start
cd "$(dirname "$0")"
sql() { su postgres -c "psql -qtA $*"; }
sql "-c \"SELECT 1 FROM pg_roles WHERE rolname = 'chart'\"" | grep -q 1 || sql "-c \"CREATE ROLE chart LOGIN PASSWORD 'chart'\""
sql "-c \"SELECT 1 FROM pg_database WHERE datname = 'chart'\"" | grep -q 1 || sql "-c \"CREATE DATABASE chart OWNER chart\""
sql "-v ON_ERROR_STOP=1 -d chart" < sales.sql
