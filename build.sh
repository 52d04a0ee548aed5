#!/bin/bash
# Builds every part (and the stand-ins of stubs/) into bin/; with "test", runs the tests from bin/ afterwards.
set -e
cd "$(dirname "$0")"
dotnet build CobraSync.sln -nologo -v q
# Stand-ins: the SDK (both spellings of its name) and the Windows console calls, mapped for Mono in ~/.mono/config.
gcc -shared -fPIC -O2 -o bin/MGWSERVICIOS.DLL stubs/sdk/sdk.c -lsqlite3
ln -sfn MGWSERVICIOS.DLL bin/MGWSERVICIOS.dll
gcc -shared -fPIC -O2 -o bin/user32.dll stubs/console/console.c
ln -sfn user32.dll bin/libwinconsole.so
# Mono names another process after its executable: a copy of the runtime named CobraComSync runs the sync program
# under the name its one-instance check looks for.
cp "$(readlink -f "$(command -v mono)")" bin/CobraComSync
mkdir -p ~/.mono bin/sdk
if ! grep -q libwinconsole ~/.mono/config 2>/dev/null; then
  cat > ~/.mono/config <<'MAP'
<configuration>
  <dllmap dll="i:kernel32.dll">
    <dllentry dll="libwinconsole.so" name="AttachConsole" target="AttachConsole"/>
    <dllentry dll="libwinconsole.so" name="AllocConsole" target="AllocConsole"/>
    <dllentry dll="libwinconsole.so" name="GetConsoleWindow" target="GetConsoleWindow"/>
  </dllmap>
</configuration>
MAP
fi
python3 stubs/sdk/setup_registry.py bin/sdk
# ApiInvoke reads the config of <folder> + "\CobraComSync.exe": under Linux that names a file beside bin/, so it is linked.
ln -sfn bin/CobraComSync.exe 'bin\CobraComSync.exe'
ln -sfn bin/CobraComSync.exe.config 'bin\CobraComSync.exe.config'
# The settings file C:\ProgramData\CobraSync\CobraSyncEmpresas.xml is, under Linux, a file of that literal name in the
# working folder; XDocument.Load of its full path reads C:/ProgramData/CobraSync/CobraSyncEmpresas.xml, linked to it.
mkdir -p "bin/C:/ProgramData/CobraSync"
ln -sfn '../../../C:\ProgramData\CobraSync\CobraSyncEmpresas.xml' "bin/C:/ProgramData/CobraSync/CobraSyncEmpresas.xml"
if [ "$1" = "test" ]; then
  cd bin
  if [ -z "$DISPLAY" ]; then
    export DISPLAY=:97
    if [ ! -e /tmp/.X11-unix/X97 ]; then
      Xvfb :97 -screen 0 1024x768x24 >/dev/null 2>&1 &
      XVFB=$!
      trap 'kill $XVFB 2>/dev/null || true' EXIT
      sleep 1
    fi
  fi
  export MONO_EVENTLOG_TYPE=local:$PWD/eventlog
  mono xunit/xunit.console.exe CobraSync.Tests.dll -noshadow -parallel none
fi
