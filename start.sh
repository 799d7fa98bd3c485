#!/usr/bin/env bash
# Собрать программу, скопировать её в run/app и запустить с заглушкой сервера обновлений
set -e
cd "$(dirname "$0")"
dotnet build src -c Release
mkdir -p run/app
cp -r src/bin/Release/net48/. run/app/
sed -i 's#https://updates.example/#http://127.0.0.1:8765/#' run/app/ExampleClient.exe.config
bash stubs/update-server.sh run/app run/server 8765 &
server=$!
trap 'kill $server' EXIT
sleep 1
app=$PWD/run/app
(cd run/app && mono ExampleClient.exe)
# Дождаться окончания распаковки и повторного запуска
while pgrep -f "$app/" > /dev/null; do sleep 1; done
