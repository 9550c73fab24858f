#!/bin/sh
# Builds the web part, the SharePoint stand-in and the host, then serves the example site (stubs/site) on 127.0.0.1.
# Usage: ./start.sh [port]   (default 8080; 0 = a free port). Prints the site URL; Ctrl-C stops it.
set -e
cd "$(dirname "$0")"
out=$(dotnet build stubs/Host/Host.csproj -nologo -v q 2>&1) || { echo "$out"; exit 1; }
exec mono stubs/Host/bin/Debug/net48/Host.exe stubs/site "${1:-8080}"
