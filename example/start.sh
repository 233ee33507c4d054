#!/usr/bin/env bash
# Starts the dialog (or, with --silent FOLDER, the silent restore) on a sample catalog that the
# backup-agent stand-in makes on first use in example/run, served by the backup-server stand-in
# on 127.0.0.1:2121. Without a display it runs under Xvfb.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
run="$root/example/run"
dotnet build "$root/Restore.sln" -nologo -v q
export MONO_IOMAP=all MONO_REGISTRY_PATH="$run/registry"
agent="$root/stubs/BackupAgent/bin/Debug/net48/BackupAgent.exe"
if [ ! -f "$run/client/backup.mdb" ]; then
  mkdir -p "$run/files/docs" "$run/files/logs"
  echo "Quarterly report" > "$run/files/docs/report.txt"
  echo "Meeting notes" > "$run/files/docs/notes.txt"
  echo "service started" > "$run/files/logs/service.log"
  mono "$agent" init "$run/client"
  mono "$agent" backup "$run/client" --set Documents --date "2024-03-15 14:05:09" "$run/files/docs/report.txt" "$run/files/docs/notes.txt"
  mono "$agent" backup "$run/client" --set Logs --date "2024-04-02 09:30:00" "$run/files/logs/service.log"
fi
# The backup-server stand-in serves the vault to the login the agent wrote in Preferences.
mono "$root/stubs/BackupServer/bin/Debug/net48/BackupServer.exe" "$run/client/vault" 2121 user password --account account --marker double &
server=$!
trap 'kill $server' EXIT
cd "$run"
if [ -n "${DISPLAY:-}" ]; then
  mono "$root/example/bin/Debug/net48/Example.exe" "$@"
else
  xvfb-run -a mono "$root/example/bin/Debug/net48/Example.exe" "$@"
fi
