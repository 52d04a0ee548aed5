#!/bin/bash
# Builds every part (and the stand-ins of stubs/) into bin/; with "test", runs the tests from bin/ afterwards.
set -e
cd "$(dirname "$0")"
dotnet build CobraSync.sln -nologo -v q
if [ "$1" = "test" ]; then
  cd bin
  MONO_IOMAP=all mono xunit/xunit.console.exe CobraSync.Tests.dll -noshadow -parallel none
fi
