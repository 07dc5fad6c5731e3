#!/usr/bin/env bash
# Builds BioUpdate.exe and the stand-ins into out/, and the tests into out/tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build BioUpdate.csproj -o out -nologo -v q
dotnet build stubs/FirmwareTool/FirmwareTool.csproj -o out -nologo -v q
gcc -shared -fPIC -O2 -o out/lmdfu.dll stubs/lmdfu/lmdfu.c
gcc -shared -fPIC -O2 -o out/ptyserial.so stubs/ptyserial/ptyserial.c -ldl
dotnet build tests/BioUpdate.Tests/BioUpdate.Tests.csproj -o out/tests -nologo -v q
cp out/lmdfu.dll out/tests/
