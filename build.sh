#!/bin/bash
# Builds every part (and the stand-ins of stubs/) into bin/; with "test", runs the tests from bin/ afterwards.
set -e
cd "$(dirname "$0")"
dotnet build CobraSync.sln -nologo -v q
# ApiInvoke reads the config of <folder> + "\CobraComSync.exe": under Linux that names a file beside bin/, so it is linked.
ln -sfn bin/CobraComSync.exe 'bin\CobraComSync.exe'
ln -sfn bin/CobraComSync.exe.config 'bin\CobraComSync.exe.config'
# The settings file C:\ProgramData\CobraSync\CobraSyncEmpresas.xml is, under Linux, a file of that literal name in the
# working folder; XDocument.Load of its full path reads C:/ProgramData/CobraSync/CobraSyncEmpresas.xml, linked to it.
mkdir -p "bin/C:/ProgramData/CobraSync"
ln -sfn '../../../C:\ProgramData\CobraSync\CobraSyncEmpresas.xml' "bin/C:/ProgramData/CobraSync/CobraSyncEmpresas.xml"
if [ "$1" = "test" ]; then
  cd bin
  export MONO_EVENTLOG_TYPE=local:$PWD/eventlog
  mono xunit/xunit.console.exe CobraSync.Tests.dll -noshadow -parallel none
fi
