#!/usr/bin/env bash
# The README's start command: builds ElreVo and starts it under Mono in a real window, with the
# databases, the station stand-in (stubs/Station) and the Notepad stand-in (stubs/Notepad) at hand.
set -e
cd "$(dirname "$0")"
bash .ci/setup
dotnet build ElreVo.slnx -v q -nologo
out=src/bin/Debug/net48
# Points the program at this machine: the station stand-in's TCP port 9050 and its web server on 18080.
sed -i 's#"NxpHost" value="[^"]*"#"NxpHost" value="127.0.0.1"#; s#"ServerUrl" value="[^"]*"#"ServerUrl" value="http://127.0.0.1:18080"#' $out/ElreVo.exe.config
if ! (exec 3<>/dev/tcp/127.0.0.1/9050) 2>/dev/null; then
  mono stubs/Station/bin/Debug/net48/Station.exe 18080 4.4 stubs/dictionaries 1001=tok-1001 1002=tok-1002 &
fi
export PATH="$PWD/stubs/Notepad:$PATH" MONO_IOMAP=all
if [ -z "$DISPLAY" ]; then
  # The lock of an Xvfb that ended with the machine stops a new one once its process number is in use.
  [ "$(cat /proc/$(tr -d ' ' 2>/dev/null </tmp/.X99-lock)/comm 2>/dev/null)" = Xvfb ] || rm -f /tmp/.X99-lock
  Xvfb :99 -nolisten tcp >/dev/null 2>&1 &
  export DISPLAY=:99
fi
exec mono $out/ElreVo.exe "$@"
