#!/usr/bin/env bash
# Starts StorePlugin the way AMP does (example/StoreHost) against the local stand-ins:
# stubs/StoreApis for the SpiGet and Hangar APIs, and a local git repository of stubs/AMPThemes for the themes.
# Usage: example/run.sh <app type> <method> [Name=Value ...]   (instance folder: example/instance)
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
ex="$root/example"

dotnet build "$root/example/StoreHost" -nologo -v q >"$ex/build.log" 2>&1 || { cat "$ex/build.log"; exit 1; }
dotnet build "$root/stubs/StoreApis" -nologo -v q >>"$ex/build.log" 2>&1 || { cat "$ex/build.log"; exit 1; }

# The catalogue the API stand-in serves; edit example/catalogue.json to publish a newer version.
[ -f "$ex/catalogue.json" ] || cp "$root/stubs/StoreApis/catalogue.json" "$ex/catalogue.json"
dotnet "$root/stubs/StoreApis/bin/Debug/net10.0/StoreApis.dll" --urls http://127.0.0.1:0 --catalogue "$ex/catalogue.json" >"$ex/apis.log" 2>&1 &
apis=$!
trap 'kill $apis 2>/dev/null' EXIT
url=""
for _ in $(seq 100); do
	url=$(grep -o 'http://127.0.0.1:[0-9]*' "$ex/apis.log" | head -n 1 || true)
	[ -n "$url" ] && break
	sleep 0.1
done
[ -n "$url" ] || { cat "$ex/apis.log"; exit 1; }
export SPIGET_API_URL="$url/spiget/v2/" HANGAR_API_URL="$url/hangar/api/v1"

# The themes repository AmpThemesStore clones, then pulls.
[ -d "$ex/themes-repo/.git" ] || bash "$root/stubs/AMPThemes/make-repo.sh" "$ex/themes-repo"
export GIT_CONFIG_COUNT=1 GIT_CONFIG_KEY_0="url.$ex/themes-repo.insteadOf" GIT_CONFIG_VALUE_0=https://github.com/CaldaNix/AMPThemes.git

dotnet "$root/example/StoreHost/bin/Debug/net10.0/StoreHost.dll" "$ex/instance" "$@"
