#!/usr/bin/env bash
# Starts a site of the stand-in host on 127.0.0.1.
#   site/start.sh <port> [site-folder]          the on-premises site (site/Site.csproj)
#   site/start.sh cloud <port> [site-folder]    the cloud site (site/cloud/CloudSite.csproj)
# Builds the site's project (Release; SCRATCH_DIR is honoured), copies the assembled site into the site folder
# (default: /tmp/deploy-site-<port>, or /tmp/deploy-cloud-<port>; its App_Data, data and config are kept when they
# exist), and runs
#   mono <site-folder>/bin/Host.exe --site <site-folder> --port <port>
# until SIGINT or SIGTERM. The cloud site's config gets its port where CLOUD_PORT stands, and its folder is made a
# git repository (as a local clone of a cloud project is).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
kind=site
if [ "${1:-}" = cloud ]; then
    kind=cloud
    shift
fi
port="${1:?usage: site/start.sh [cloud] <port> [site-folder]}"
export MONO_IOMAP=all

if [ "$kind" = cloud ]; then
    project="$here/cloud/CloudSite.csproj"
    name=CloudSite
    target="${2:-/tmp/deploy-cloud-$port}"
else
    project="$here/Site.csproj"
    name=Site
    target="${2:-/tmp/deploy-site-$port}"
fi

dotnet build "$project" -c Release >&2
if [ -n "${SCRATCH_DIR:-}" ]; then
    built="$SCRATCH_DIR/bin/$name/Release/net48/site"
else
    built="$(dirname "$project")/bin/Release/net48/site"
fi

mkdir -p "$target/bin"
cp -r "$built/bin/." "$target/bin/"
for f in web.config Global.asax; do
    [ -e "$target/$f" ] || cp "$built/$f" "$target/$f"
done
if [ ! -e "$target/config" ]; then
    cp -r "$built/config" "$target/config"
    if [ "$kind" = cloud ]; then
        sed -i "s/CLOUD_PORT/$port/g" "$target/config/UmbracoDeploy.config"
    fi
fi
mkdir -p "$target/App_Data"
# a local site of a cloud project is a clone of the project's git repository: an empty repository stands in for it
if [ "$kind" = cloud ] && [ ! -e "$target/.git" ]; then
    git init -q "$target"
fi

exec mono "$target/bin/Host.exe" --site "$target" --port "$port"
