#!/usr/bin/env bash
# Starts a site of the stand-in host on 127.0.0.1.
#   site/start.sh <port> [site-folder]
# Builds site/Site.csproj (Release; SCRATCH_DIR is honoured), copies the assembled site into the site folder
# (default: /tmp/deploy-site-<port>; its App_Data, data and config are kept when they exist), and runs
#   mono <site-folder>/bin/Host.exe --site <site-folder> --port <port>
# until SIGINT or SIGTERM.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
port="${1:?usage: site/start.sh <port> [site-folder]}"
target="${2:-/tmp/deploy-site-$port}"
export MONO_IOMAP=all

dotnet build "$here/Site.csproj" -c Release >&2
if [ -n "${SCRATCH_DIR:-}" ]; then
    built="$SCRATCH_DIR/bin/Site/Release/net48/site"
else
    built="$here/bin/Release/net48/site"
fi

mkdir -p "$target/bin"
cp -r "$built/bin/." "$target/bin/"
for f in web.config Global.asax; do
    [ -e "$target/$f" ] || cp "$built/$f" "$target/$f"
done
[ -e "$target/config" ] || cp -r "$built/config" "$target/config"
mkdir -p "$target/App_Data"

exec mono "$target/bin/Host.exe" --site "$target" --port "$port"
