#!/bin/sh
# Runs examples/CredentialProvider (LogonUI's part) against a freshly started agent (002) that
# fetched its settings, the JIT tile switched on, from the stand-in API server; both get a registry
# and a pipe directory of their own. Arguments go to CredentialProvider.exe ([logon|unlock|credui] [seconds] [--log]).
# Needs the builds of stubs/ApiServer, TalroNia and examples/CredentialProvider (Debug).
set -e
cd "$(dirname "$0")/../.."
W=$(mktemp -d)
export MONO_REGISTRY_PATH="$W/registry" TMPDIR="$W/tmp"
mkdir -p "$TMPDIR"

mono stubs/ApiServer/bin/Debug/net48/ApiServer.exe 0 --set-registry --parent $$ > "$W/api.out" 2>&1 &
API_PID=$!
for i in $(seq 50); do grep -q Listening "$W/api.out" 2>/dev/null && break; sleep 0.2; done
API=$(sed -n 's/^Listening on //p' "$W/api.out")
echo "Stand-in API: $API (the mobile app's part: POST $API/stub/requests/<id>/approve; GET $API/stub/requests lists them)"
# The admin portal's part: the JIT log-in tile is on in this computer's settings.
curl -s -X PUT "$API/stub/settings" -H 'Content-Type: application/json' \
  -d '{"operatingSystemLogInRequestsConfiguration":{"isEnabled":true,"logInUsername":"tech"}}' > /dev/null
# The installer's and registration's part: the agent's auth token and computer id in its encrypted settings;
# the command files and diagnostic logs go into this run's folder.
(cd TalroNia/bin/Debug/net48 && csharp -r:QuaroMex.dll -r:TalroNia.exe -e 'var s = TalroNia.Core.GetCore().State; s.SetAuthToken("example-agent-token"); s.SetComputerId("0f8fad5b-d9cb-469f-a165-70867728950e"); s.SetCommonDataPath("'"$W"'"); s.SetDiagnosticLoggingOutputDirectory("'"$W"'");')

EXE=examples/CredentialProvider/bin/Debug/net48/CredentialProvider.exe
# Windows loads the provider in LogonUI, and for a UAC prompt only inside consent.exe. Mono has no system
# directory, so the agent looks for both in the directory it starts in: the example's, where it stands under those names.
case " $* " in *" credui "*) HOST=consent.exe;; *) HOST=LogonUI.exe;; esac
cp "$EXE" "${EXE%/*}/$HOST"; EXE="${EXE%/*}/$HOST"
(cd "${EXE%/*}" && exec mono "$OLDPWD/TalroNia/bin/Debug/net48/TalroNia.exe") > "$W/agent.out" 2>&1 &
AGENT_PID=$!
trap 'kill $AGENT_PID $API_PID 2>/dev/null; rm -rf "$W"' EXIT
for i in $(seq 100); do curl -s "$API/stub/calls" | grep -q '/api/computer/settings' && break; sleep 0.2; done
sleep 1

mono "$EXE" "$@"
