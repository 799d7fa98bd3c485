#!/usr/bin/env bash
# Заглушка сервера обновлений: статический файловый сервер на 127.0.0.1, который отдаёт
# launcher/Release.rar с заголовком Last-Modified. Архив (ZIP) собирается из папки программы,
# если его ещё нет.
# Запуск: update-server.sh ПАПКА_ПРОГРАММЫ ПАПКА_СЕРВЕРА ПОРТ
set -e
mkdir -p "$2/launcher"
archive=$(cd "$2/launcher" && pwd)/Release.rar
[ -f "$archive" ] || (cd "$1" && python3 -m zipfile -c "$archive" ExampleClient.exe ExampleClient.exe.config SevenZipExtractor.dll x86 x64)
exec python3 -m http.server "$3" --bind 127.0.0.1 --directory "$2"
