#!/usr/bin/env bash
# Stand-in for the AMPThemes GitHub repository: makes a local git repository of the themes beside this script at $1.
# Point AmpThemesStore's clone at it with git's url.<repo>.insteadOf (see example/run.sh).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
rm -rf "$1" && mkdir -p "$1" && cp -r "$here/themes/." "$1"
git -C "$1" init -q
git -C "$1" add -A
git -C "$1" -c user.name=themes -c user.email=themes@localhost commit -qm "Themes"
