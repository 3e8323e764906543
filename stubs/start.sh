#!/usr/bin/env bash
# The start: builds the setup program into out/setup, lays the store-app packages and the desktop
# installer's stand-in beside it, and runs it with the arguments given: [-s|-ns] [-win32].
set -e
cd "$(dirname "$0")/.."
dotnet build src -o out/setup -v q --nologo
mkdir -p out/setup/Appx
cp stubs/packages/* out/setup/Appx/
cp stubs/Setup_msi.exe 'out/setup\Setup_msi.exe'
export PATH="$PWD/stubs:$PATH" PSModulePath="$PWD/stubs${PSModulePath:+:$PSModulePath}"
case " $* " in
    *" -ns "*)
        pipe="${TMPDIR:-/tmp}/CoreFxPipe_ACCPipe"
        rm -f "$pipe"
        dotnet run stubs/CareCenterService.cs &
        service=$!
        trap 'sleep 1; kill $service' EXIT
        until [ -S "$pipe" ]; do sleep 0.2; done
        ;;
esac
out/setup/FixpackB_Setup_For_SelfUpgrade "$@"
