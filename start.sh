#!/usr/bin/env bash
# Starts the service as an installed copy runs: writes the install key an installer would (in Mono's
# file registry), lays out the engine folder, starts the back-office stand-in if present and runs
# the service under Mono. Ctrl+C (SIGINT) stops it. Arguments go to the service (wscenable, wscdisable).
set -euo pipefail
cd "$(dirname "$0")"
run=${TMPDIR:-/tmp}/security
bin=$PWD/002_AvSrvEngine/bin/Debug/net48
dotnet build 002_AvSrvEngine/AvSrvEngine.csproj -nologo -v q
export MONO_IOMAP=all MONO_REGISTRY_PATH=$run/registry
mkdir -p "$run/db" "$run/Security/MotifLib"
cp "$bin/libsavapi.so" "$run/Security/MotifLib/savapi.dll"
cp "$bin/libamswsc.so" "$run/Security/MotifLib/amswsccomm.dll"
cp -n "$bin/definitions.vdf" "$run/Security/MotifLib/"
csharp -e "var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\\Security Developers\\Security\");
  k.SetValue(\"InstallFolder\", \"$run\"); k.SetValue(\"AppDataPath\", \"$run/\");
  k.SetValue(\"ProgramFolder\", \"$bin\"); k.SetValue(\"DatabaseFolder\", \"$run/db\"); k.Close();"
if [ -f stubs/backoffice/server.py ]; then
    python3 stubs/backoffice/server.py 8765 &
    trap "kill $! 2>/dev/null" EXIT
fi
# The service manager's stand-in (stubs/ServiceController) knows the service from its record: the
# process id, then the command that starts it again.
services=${XDG_DATA_HOME:-$HOME/.local/share}/Services
mkdir -p "$services"
(printf '%s\n' "$BASHPID" "$(printf '%q ' env MONO_IOMAP=all "MONO_REGISTRY_PATH=$MONO_REGISTRY_PATH" mono "$bin/AvSrvEngine.exe")" > "$services/SecurityAvSrv"
 exec mono "$bin/AvSrvEngine.exe" "$@")
