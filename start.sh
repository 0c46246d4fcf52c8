#!/usr/bin/env bash
# Starts Dranelix.exe (proxy on 127.0.0.1:8080) with the stand-in of stubs/ (127.0.0.1:8090) as
# its search engine and news server. Builds first; stops the stand-in when the program ends.
set -e
cd "$(dirname "$0")"
dotnet build Dranelix.slnx -v q -nologo
out=Dranelix/bin/Debug/net48
mono stubs/SearchStandIn/bin/Debug/net48/SearchStandIn.exe 8090 stubs &
standin=$!
trap 'kill $standin' EXIT
# the settings that point the proxy at the stand-in; a settings file saved by an earlier run stays
cp -n stubs/AppSettings.xml "$out/"
export http_proxy=http://127.0.0.1:8090
if [ -n "${DISPLAY:-}" ]; then mono "$out/Dranelix.exe"; else xvfb-run -a mono "$out/Dranelix.exe"; fi
