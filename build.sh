#!/usr/bin/env bash
# build.sh test  - builds everything and runs the tests
# build.sh start [port]  - builds, then serves the on-premises site on 127.0.0.1:port (default 8080)
# build.sh start-cloud [port]  - builds, then serves the cloud site on 127.0.0.1:port (default 8090)
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
case "${1:-test}" in
    test)
        dotnet build Umbraco.Deploy.sln -c Release
        dotnet test tests/Umbraco.Deploy.Tests/Umbraco.Deploy.Tests.csproj -c Release --no-build
        ;;
    start)
        exec site/start.sh "${2:-8080}"
        ;;
    start-cloud)
        exec site/start.sh cloud "${2:-8090}"
        ;;
    *)
        echo "usage: $0 test | start [port] | start-cloud [port]" >&2
        exit 2
        ;;
esac
