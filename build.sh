#!/bin/bash
# Builds the program and the stand-ins it meets on this machine into build/app (see README).
set -e
cd "$(dirname "$0")"
dotnet build src/BatchPrinter.csproj -c Release -nologo -v q
dotnet build stubs/SumatraPDF/SumatraPDF.csproj -c Release -nologo -v q -o build/app/SumatraPDF
gcc -shared -fPIC -O2 -o build/app/libshell32.so stubs/native/shell32.c
gcc -shared -fPIC -O2 -o build/app/libshlwapi.so stubs/native/shlwapi.c
