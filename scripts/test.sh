#!/usr/bin/env bash
# Builds and runs the tests on a clean checkout, as root: installs what they need, starts MariaDB,
# the mail servers and Xvfb, sets up the radios' network, runs dotnet test and ends with a line
# "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."
export DEBIAN_FRONTEND=noninteractive
if ! command -v mono >/dev/null || ! dpkg -s libnini1.1-cil mariadb-server xvfb python3 >/dev/null 2>&1; then
  apt-get update -qq && apt-get install -y -qq mono-complete libnini1.1-cil mariadb-server xvfb python3 gcc >/dev/null || exit 1
fi
scripts/setup-db.sh || exit 1
scripts/setup-mail.sh || exit 1
scripts/setup-radionet.sh || exit 1
if [ -z "${DISPLAY:-}" ]; then
  (Xvfb :99 -screen 0 1280x800x24 >/dev/null 2>&1 &)
  sleep 1
  export DISPLAY=:99
fi
log=$(mktemp)
dotnet test MotoTRBO_SOC.sln 2>&1 | grep -v "warning NU1603" | tee "$log"
status=${PIPESTATUS[0]}
summary=$(grep -E "(Passed|Failed)! +- +Failed:" "$log" | tail -1)
rm -f "$log"
[ -n "$summary" ] || exit 1
failed=$(echo "$summary" | sed -E 's/.*Failed: *([0-9]+).*/\1/')
passed=$(echo "$summary" | sed -E 's/.*Passed: *([0-9]+).*/\1/')
echo "$passed passed, $failed failed"
exit "$status"
