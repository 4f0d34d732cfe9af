#!/bin/bash
# Sustituto del servidor de actualizaciones: python3 -m http.server sirve, en una carpeta temporal,
# update/<appId> (stubs/manifest.xml) y updatefile/<nombre> (el instalador y Briravo.Shell.exe construidos).
# Uso: stubs/servidor.sh <puerto> <appId>
set -e
cd "$(dirname "$0")"
dir=$(mktemp -d)
mkdir "$dir/update" "$dir/updatefile"
cp manifest.xml "$dir/update/$2"
cp ../src/Briravo.CanvasApp/Briravo.Installer/bin/Debug/net48/Briravo.Installer.exe \
   Briravo.Shell/bin/Debug/net48/Briravo.Shell.exe "$dir/updatefile/"
echo "Sirviendo $dir"
exec python3 -m http.server --bind 127.0.0.1 --directory "$dir" "$1"
