#!/usr/bin/env bash
# Compila y corre todas las pruebas con los sustitutos arrancados (ver README).
set -e
raiz=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$raiz/tests/RMTCTRL.Tests" -nologo -v q
runner=$(ls -d "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
eval "$(RMTCTRL_SEMILLA=1 "$raiz/stubs/sustitutos.sh" start)"
Xvfb :78 -screen 0 1400x900x24 >/dev/null 2>&1 & xvfb=$!
trap 'kill $xvfb; "$raiz/stubs/sustitutos.sh" stop' EXIT
export DISPLAY=:78
# Una PC limpia: Config.Carpeta vive en $HOME/.config/RMTCTRL.
export HOME=$(mktemp -d)
cd "$raiz/tests/RMTCTRL.Tests/bin/Debug/net48"
mono "$runner" RMTCTRL.Tests.dll "$@"
