#!/usr/bin/env bash
# build.sh test  - builds everything and runs the tests
# build.sh start [port]  - builds, then serves the on-premises site on 127.0.0.1:port (default 8080)
# build.sh start-cloud [port]  - builds, then serves the cloud site on 127.0.0.1:port (default 8090)
# build.sh start-portal [port] [users-file]  - builds, then serves the cloud portal stand-in on 127.0.0.1:port (default 8095)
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
    start-portal)
        dotnet build stubs/CloudPortal/CloudPortal.csproj -c Release >&2
        portal="${SCRATCH_DIR:-stubs/CloudPortal}/bin/${SCRATCH_DIR:+CloudPortal/}Release/net48/CloudPortal.exe"
        exec mono "$portal" --port "${2:-8095}" ${3:+--users "$3"}
        ;;
    *)
        echo "usage: $0 test | start [port] | start-cloud [port] | start-portal [port] [users-file]" >&2
        exit 2
        ;;
esac
