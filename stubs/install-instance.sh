#!/usr/bin/env bash
# Stand-in for SQL Server Express's setup (it can't run here): makes the named instance a PostgreSQL
# cluster of Debian's postgresql-common, with the newest installed PostgreSQL, starts it, and makes
# sure of the install login sa (DB.INSTALLPWD in Globalset.cs) and the database master.
# Run as root; safe to run again. Usage: install-instance.sh [INSTANCE] (default ScheduFlow12)
set -euo pipefail
instance="${1:-ScheduFlow12}"
installpwd='<INSTALL_PASSWORD>'
cluster() { pg_lsclusters -h | awk -v n="$instance" '$2 == n'; }
if [ -z "$(cluster)" ]; then
    pg_createcluster "$(ls /usr/lib/postgresql | sort -V | tail -n 1)" "$instance" >/dev/null
fi
read -r version name port status owner rest <<< "$(cluster)"
[ "$status" = online ] || pg_ctlcluster "$version" "$instance" start
psql() { runuser -u "$owner" -- psql -p "$port" -d postgres -v ON_ERROR_STOP=1 -qAt "$@"; }
psql -c "DO \$\$ BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'sa') THEN CREATE ROLE sa; END IF; END \$\$;" \
     -c "ALTER ROLE sa WITH SUPERUSER LOGIN PASSWORD '$installpwd';"
[ -n "$(psql -c "SELECT 1 FROM pg_database WHERE datname = 'master'")" ] || psql -c "CREATE DATABASE master;"
echo "instance $instance: PostgreSQL $version on port $port"
