#!/usr/bin/env bash
# Builds the updater stand-in (UpdaterClientStub) and lays it out in the folder given, where the
# library's relative paths find it under Mono: as "ObsaDex Shared/Updater/<name>.exe" and under the
# literal one-piece name "ObsaDex Shared\Updater\<name>.exe", for SOLVOFENUpdClt and SOLVOFENUpdCltRU.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
target=${1:?usage: layout.sh <folder>}

dotnet build "$here/UpdaterClientStub.csproj" -nologo -v q
mkdir -p "$target/ObsaDex Shared/Updater"
for name in SOLVOFENUpdClt SOLVOFENUpdCltRU; do
    install -m 755 "$here/bin/Debug/net48/UpdaterClientStub.exe" "$target/ObsaDex Shared/Updater/$name.exe"
    ln -sfn "ObsaDex Shared/Updater/$name.exe" "$target/ObsaDex Shared\\Updater\\$name.exe"
done
