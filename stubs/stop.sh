#!/bin/bash
# Stops what start.sh leaves running in FARM: nginx and fastcgi-mono-server4. Usage: stop.sh FARM
cd "$1" || exit 1
[ -f nginx.pid ] && kill "$(cat nginx.pid)" 2>/dev/null
[ -f fastcgi.pid ] && kill "$(cat fastcgi.pid)" 2>/dev/null
rm -f nginx.pid fastcgi.pid
exit 0
