#!/usr/bin/env bash
# Builds everything and runs all the tests: BesExtension's under .NET, BrowserExtensionNotify's under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build stubs/BeFront
dotnet test 002_BesExtension/tests
dotnet build 001_BrowserExtensionNotify/tests
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
xvfb-run -a mono "$runner" 001_BrowserExtensionNotify/tests/bin/Debug/net48/BrowserExtensionNotify.Tests.dll
