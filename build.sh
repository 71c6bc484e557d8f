#!/usr/bin/env bash
# Builds every part and runs every test: the native stand-ins (gcc), the Toolset plugin and its
# tests (run under Mono), Setup and its tests (dotnet test).
set -euo pipefail
cd "$(dirname "$0")"
native=build/native
mkdir -p "$native"
# The stand-in's build identity is the SHA-1 of its sources; the plugin embeds it and the SHA-256
# of the library that gcc wrote, so the plugin accepts this library and no other.
identity=$(cat stubs/native/pelnevel_native.h stubs/native/pelnevel_native.c | sha1sum | cut -c1-40)
gcc -shared -fPIC -O2 -Wall -DPELNEVEL_BUILD_IDENTITY="\"$identity\"" \
    -o "$native/pelnevel_native.dll" stubs/native/pelnevel_native.c
gcc -shared -fPIC -O2 -Wall -o "$native/libkernel32-standin.so" stubs/native/kernel32.c -ldl
sha=$(sha256sum "$native/pelnevel_native.dll" | cut -c1-64)
contract=(-p:NativeCompilerSha256="$sha" -p:NativeCompilerBuildIdentity="$identity")

dotnet build 002_NWN2ScriptCompilerToolsetPlugin/tests/PluginTests.csproj -c Release -nologo -v q "${contract[@]}"
dotnet build examples/ToolsetExample/ToolsetExample.csproj -c Release -nologo -v q "${contract[@]}"
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
mono "$runner" 002_NWN2ScriptCompilerToolsetPlugin/tests/bin/Release/net48/PluginTests.dll -noshadow -nologo

dotnet build 001_IxneTo/IxneTo.csproj -c Release -nologo -v q
setup=001_IxneTo/bin/Release/net8.0-windows/win-x64
dotnet build 001_IxneTo/UninstallUser/LegendsUninstallUser.csproj -c Release -nologo -v q
mkdir -p "$setup/UninstallUser"
cp -r 001_IxneTo/UninstallUser/bin/Release/net8.0-windows/win-x64/. "$setup/UninstallUser/"
dotnet build stubs/leg_compiler/leg_compiler.csproj -c Release -nologo -v q -o "$setup/Discovery"
dotnet test 001_IxneTo/tests/SetupTests.csproj -c Release -nologo -v q
