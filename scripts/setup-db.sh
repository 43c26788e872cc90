#!/bin/sh
# Local MariaDB for runs and tests: starts the server, loads the schema and adds the gateway's
# database user (gateway / gateway). With "local" it also adds the local run's gateway and units.
set -e
service mariadb start >/dev/null
dir="$(dirname "$0")/../MotoTRBO_SOC/db"
mysql < "$dir/schema.sql"
mysql -e "CREATE USER IF NOT EXISTS 'gateway'@'localhost' IDENTIFIED BY 'gateway'; GRANT ALL ON norritor301.* TO 'gateway'@'localhost';"
if [ "$1" = "local" ]; then mysql < "$dir/local_data.sql"; fi
