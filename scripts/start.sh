#!/bin/sh
# Starts the gateway for a local run: builds it, writes a config.ini for this machine when there is
# none, sets up the radios' network (setup-radionet.sh) and runs it with the stand-ins from stubs/
# (route.exe / cmd.exe on PATH, the geocoding stand-in as http_proxy), under Xvfb when there is no
# display. Arguments go to the program (-c, -l).
set -e
repo="$(cd "$(dirname "$0")/.." && pwd)"
"$repo/scripts/setup-radionet.sh"
dotnet build -v q "$repo/MotoTRBO_SOC/MotoTRBO_SOC.csproj" >/dev/null
cd "$repo/MotoTRBO_SOC/bin/Debug/net48"
if [ -z "$DISPLAY" ]; then
  (Xvfb :99 -screen 0 1280x800x24 >/dev/null 2>&1 &)
  sleep 1
  export DISPLAY=:99
fi
enc() { mono MotoTRBO_SOC.exe -e "$1" YOUR_3DES_KEY_16 </dev/null 2>/dev/null | sed -n 1p; }
if [ ! -f config.ini ]; then
  cat > config.ini <<CONF
[MotoTRBO_ports]
LocationPort = 4001
ARSPort = 4005
SMSPort = 4007

[GATEWAY]
id = 10001
capPlus = true
MasterRadioIP = 192.168.10.1

[MySQL]
SERVER = $(enc localhost)
DATABASE = $(enc norritor301)
UID = $(enc gateway)
PASSWORD = $(enc gateway)

[EmailService]
Enable = true
User = gateway@localhost
Pass = gateway
Pop3Server = localhost
Pop3Port = 995
SmtpServer = localhost
SmtpPort = 25
EnableSSL = true
CONF
fi
pgrep -f "stubs/geocoder.py" >/dev/null || (python3 "$repo/stubs/geocoder.py" 8089 >/dev/null 2>&1 &)
PATH="$repo/stubs/route:$PATH" http_proxy=http://127.0.0.1:8089 exec mono MotoTRBO_SOC.exe "$@"
