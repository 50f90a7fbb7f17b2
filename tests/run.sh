#!/usr/bin/env bash
# Builds VelnoTor.exe and runs it with mono on a display of its own, one case a fresh HOME,
# against the release bucket stand-in (stubs/release-bucket). Prints "N passed, M failed".
set -u
cd "$(dirname "$0")/.."
dotnet build src -c Release -nologo -v q || exit 1
exe=$PWD/src/bin/Release/net48/VelnoTor.exe
bundle=WELBEDOR.OBRORELNavisworksPlugin.bundle
work=$(mktemp -d)
unset XDG_CONFIG_HOME
export DISPLAY=:77
Xvfb $DISPLAY -noreset -screen 0 800x600x24 >/dev/null 2>&1 & xvfb=$!
srv= app= pass=0 fail=0
stop() { [ -z "$1" ] || { kill "$1" 2>/dev/null; wait "$1" 2>/dev/null; }; }
trap 'stop "$app"; stop "$srv"; stop $xvfb; rm -rf "$work"' EXIT
for i in $(seq 50); do xdotool getdisplaygeometry >/dev/null 2>&1 && break; sleep 0.2; done

serve() { # serves the case's copy of the bucket on 127.0.0.1:8765, its request log in server.log
  python3 -m http.server 8765 --bind 127.0.0.1 --directory "$work/bucket" >/dev/null 2>"$work/server.log" & srv=$!
  for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/8765) 2>/dev/null && return; sleep 0.2; done
}
start() { OBROREL_RELEASE_HOST=$host mono "$exe" >"$work/out" 2>"$work/err" & app=$!; }
run() { # starts the installer and confirms its message boxes until it exits (30 s at most)
  start
  for i in $(seq 60); do sleep 0.5; kill -0 $app 2>/dev/null || break; xdotool key Return; done
  if kill -0 $app 2>/dev/null; then stop $app; rc=timeout; else wait $app; rc=$?; fi
  app=
}
nothing_installed() { [ -z "$(ls -A "$plug" 2>/dev/null)" ]; }

case_host_not_answering() {
  host=http://127.0.0.1:1; run
  [ $rc = 0 ] && grep -q "Failed downloading installer version text file" "$work/out" && nothing_installed
}
case_install() {
  mkdir -p "$plug/$bundle"; touch "$plug/$bundle/stale.txt"; serve; run
  [ $rc = 0 ] && [ -f "$plug/$bundle/PackageContents.xml" ] && [ ! -e "$plug/$bundle/stale.txt" ] && [ ! -e "$plug/download.zip" ]
}
case_host_program_running() {
  cp /bin/sleep "$work/roamer"; "$work/roamer" 60 & local roamer=$!
  serve; run; stop $roamer
  [ $rc = 0 ] && ! grep -q GET "$work/server.log" && nothing_installed
}
case_newer_installer() {
  sed -i 1s/.*/3/ "$work/bucket/release/navisworks-plugin-installer/release.txt"; serve; start
  local seen=1
  for i in $(seq 60); do xdotool search --name "New installer version available" >/dev/null && { seen=0; break; }; sleep 0.5; done
  stop $app; app=
  [ $seen = 0 ] && nothing_installed
}
case_plugin_release_missing() {
  rm "$work/bucket/release/navisworks-plugin/release.txt"; serve; run
  [ $rc = 0 ] && grep -q "Failed downloading version text file" "$work/out" && nothing_installed
}
case_plugin_zip_unreachable() {
  sed -i "2s|.*|http://127.0.0.1:1/$bundle.zip|" "$work/bucket/release/navisworks-plugin/release.txt"; serve; run
  [ $rc = 0 ] && [ -d "$plug" ] && nothing_installed
}
case_plugin_zip_not_found() { # an error status must not be saved as the zip
  rm "$work/bucket/release/navisworks-plugin/$bundle.zip"; serve; run
  [ $rc = 0 ] && grep -q "404" "$work/out" && nothing_installed
}

for name in host_not_answering install host_program_running newer_installer plugin_release_missing plugin_zip_unreachable \
  plugin_zip_not_found; do
  export HOME=$work/home-$name; mkdir -p "$HOME"; plug=$HOME/.config/Autodesk/ApplicationPlugins
  host=http://127.0.0.1:8765 rc=
  rm -rf "$work/bucket"; cp -r stubs/release-bucket "$work/bucket"
  if "case_$name"; then pass=$((pass+1)); echo "ok   $name"
  else fail=$((fail+1)); echo "FAIL $name (exit $rc)"; cat "$work/out" "$work/err" 2>/dev/null | tail -n 20; fi
  stop "$srv"; srv=
done
echo "$pass passed, $fail failed"
[ $fail = 0 ]
