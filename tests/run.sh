#!/usr/bin/env bash
# Builds ShowKeyboard and the stand-ins, then runs the program through stubs/run on a fresh Xvfb
# display and checks the windows, the Mono registry and the log after each run.
cd "$(dirname "$0")/.." || exit 2
dotnet build -nologo -v q ShowKeyboard.csproj >/dev/null && make -s -C stubs || { echo "build failed"; exit 2; }
n=90; while [ -e /tmp/.X$n-lock ]; do n=$((n + 1)); done
export DISPLAY=:$n TMPDIR=$(mktemp -d) HOME=$(mktemp -d)
Xvfb "$DISPLAY" -screen 0 1024x768x24 -noreset >/dev/null 2>&1 & xvfb=$!
for i in $(seq 50); do xwininfo -root >/dev/null 2>&1 && break; sleep 0.1; done
tabtip="stubs/build/common/microsoft shared/ink/TabTip.exe" osk=stubs/build/bin/osk.exe
trap '{ kill $xvfb; mv "$TMPDIR/TabTip.exe" "$tabtip"; mv "$TMPDIR/osk.exe" "$osk"; rm -rf "$TMPDIR" "$HOME"; } 2>/dev/null' EXIT
passed=0 failed=0

sk() { : >"$TMPDIR/ShowKeyboard.log"; stubs/run "$@" >>"$TMPDIR/out" 2>&1; rc=$?; }
logged() { grep -q "$1" "$TMPDIR/ShowKeyboard.log"; }
win() { xwininfo -root -children | awk -v c="\"$1\")" 'index($0, c) { print $1; exit }'; }
# The window of class $1 as WIDTHxHEIGHT+X+Y and its map state.
state() { local w; w=$(win "$1") && [ -n "$w" ] && xwininfo -id "$w" | awk '/upper-left X/ { x = $NF }
    /upper-left Y/ { y = $NF } /Width/ { w = $NF } /Height/ { h = $NF } /Map State/ { m = $NF }
    END { print w "x" h "+" x "+" y " " m }'; }
stop() { kill "$(xprop -id "$(win "$1")" _NET_WM_PID | awk '{ print $3 }')"
    for i in $(seq 30); do [ -z "$(win "$1")" ] && break; sleep 0.1; done; }
saved() { tr -d '\n' <"$HOME/.mono/registry/CurrentUser/software/microsoft/osk/values.xml"; }
check() {
    if eval "$2"; then passed=$((passed + 1)); echo "ok   $1"
    else failed=$((failed + 1)); echo "FAIL $1"; sed 's/^/     /' "$TMPDIR/ShowKeyboard.log"; fi
}

xprop -root -f _NET_WORKAREA 32c -set _NET_WORKAREA "0, 0, 1024, 700"
sk
check "show launches osk, saves and docks it over the work area's bottom 40%" '[ $rc = 0 ] && logged "osk launched" &&
    [ "$(state OSKMainClass)" = "1024x280+0+420 IsViewable" ] &&
    saved | grep "WindowLeft\"type=\"int\">0<" | grep "WindowTop\"type=\"int\">420<" |
    grep "WindowWidth\"type=\"int\">1024<" | grep -q "WindowHeight\"type=\"int\">280<"'

xprop -root -f _NET_ACTIVE_WINDOW 32c -set _NET_ACTIVE_WINDOW "$(xwininfo -root | awk '/Window id/ { print $4 }')"
sk
check "show docks a visible osk again, over the whole screen under a fullscreen window" '[ $rc = 0 ] &&
    logged "already visible (osk)" && [ "$(state OSKMainClass)" = "1024x307+0+461 IsViewable" ]'
xprop -root -remove _NET_ACTIVE_WINDOW

sk hide
check "hide hides osk, which keeps running" '[ $rc = 0 ] && [ "$(state OSKMainClass)" = "1024x307+0+461 IsUnMapped" ]'

sk
check "show restores the hidden osk and docks it" 'logged "osk restored" && [ "$(state OSKMainClass)" = "1024x280+0+420 IsViewable" ]'

sk hide; SM_DIGITIZER=0x80 sk
check "touch show launches TabTip and toggles it visible" '[ $rc = 0 ] && logged "COM toggle FAILED" &&
    logged "TabTip visible" && [ "$(state IPTip_Main_Window)" = "600x200+0+0 IsViewable" ] &&
    [ "$(state OSKMainClass)" = "1024x280+0+420 IsUnMapped" ]'

sk hide
check "hide closes the touch keyboard, whose host keeps running" '[ "$(state IPTip_Main_Window)" = "600x200+0+0 IsUnMapped" ]'

SM_DIGITIZER=0x80 sk
check "touch show toggles the hidden touch keyboard through COM" '[ $rc = 0 ] && logged "COM toggle OK" &&
    ! logged "launch:" && [ "$(state IPTip_Main_Window)" = "600x200+0+0 IsViewable" ]'

SM_DIGITIZER=0x80 sk
check "touch show leaves a visible touch keyboard alone" 'logged "already visible (TabTip)" && ! logged "COM toggle"'

sk hide; cp "$osk" "$TMPDIR/TextInputHost"; "$TMPDIR/TextInputHost" & host=$!
for i in $(seq 30); do [ -n "$(win TextInputHost)" ] && break; sleep 0.1; done
sk
check "show counts a visible TextInputHost window as the touch keyboard" 'logged "already visible (TabTip)" &&
    [ "$(state OSKMainClass)" = "1024x280+0+420 IsUnMapped" ]'
kill $host

stop IPTip_Main_Window; mv "$tabtip" "$TMPDIR/TabTip.exe"
SM_DIGITIZER=0x80 sk
check "touch show without TabTip.exe falls back to osk" '[ $rc = 0 ] && logged "exists=False" && logged "osk restored"'

stop OSKMainClass; mv "$osk" "$TMPDIR/osk.exe"
sk
check "show without osk.exe fails with exit code 1" '[ $rc = 1 ] && logged "osk launch FAILED"'

echo "$passed passed, $failed failed"
[ $failed = 0 ]
