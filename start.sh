#!/bin/sh
# Builds src and serves it on http://127.0.0.1:8080 and https://127.0.0.1:8443: fastcgi-mono-server4 behind nginx.
set -e
cd "$(dirname "$0")"
dotnet build src/WinCaApiEE.csproj
mkdir -p host/temp
[ -f host/server.key ] || openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -days 3650 -keyout host/server.key -out host/server.crt
cd src
fastcgi-mono-server4 /applications=/:"$PWD" /socket=tcp:127.0.0.1:9000 &
trap 'kill $!' EXIT INT TERM
nginx -p "$PWD/../host" -c nginx.conf
