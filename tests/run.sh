#!/bin/bash
# Builds the uninstaller, then runs the real ZaltemexUninstall.exe under Mono as the README starts
# it, from a copy in an install folder, against a scratch HOME and registry store: one case a job.
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build -nologo -v q -o "$root/bin" "$root/ZaltemexUninstall.csproj" &&
    gcc -shared -fPIC -o "$root/bin/libshell32.so" "$root/stubs/shell32.c" || { echo "0 passed, 1 failed"; exit 1; }
scratch=$(mktemp -d)
trap 'rm -rf "$scratch" /Zaltemex' EXIT
pinned=".config/Microsoft/Internet Explorer/Quick Launch/User Pinned/TaskBar"
uninstall_keys="software/wow6432node/zaltemex software/zaltemex software/wow6432node/microsoft/windows/currentversion/uninstall/zaltemex software/microsoft/windows/currentversion/uninstall/zaltemex"
passed=0 failed=0

check() { # check DESCRIPTION COMMAND...
    if "${@:2}"; then passed=$((passed + 1)); echo "ok: $1"; else failed=$((failed + 1)); echo "FAIL: $1"; fi
}

# prepare NAME [SETUP_KEY] [nopin]: a new HOME, registry store and install folder under scratch/NAME,
# with the InstallPath in SETUP_KEY written with doubled backslashes.
prepare() {
    dir=$scratch/$1 home=$scratch/$1/home install=$scratch/$1/install store=$scratch/$1/registry/LocalMachine
    mkdir -p "$home/Desktop" "$install/sub" "$store"
    cp "$root/bin/ZaltemexUninstall.exe" "$root/bin/libshell32.so" "$install"
    touch "$install/Zaltemex.exe" "$install/sub/data.txt" "$home/Desktop/"{Zaltemex,米卓同屏助手,米卓鏡射助手,Other}.lnk
    if [ "${3:-}" != nopin ]; then
        mkdir -p "$home/$pinned" && touch "$home/$pinned/"{Zaltemex,Other}.lnk
    fi
    if [ -n "${2:-}" ]; then
        for key in $uninstall_keys "$2/setupinfo"; do mkdir -p "$store/$key"; done
        printf '<values>\n<value name="InstallPath"\ntype="string">%s</value>\n</values>\n' \
            "${install//\//\\\\}" > "$store/$2/setupinfo/values.xml"
    fi
}

uninstall() {
    HOME=$home MONO_IOMAP=all PATH="$root/stubs:$PATH" MONO_REGISTRY_PATH=$dir/registry \
        timeout 60 mono "$install/ZaltemexUninstall.exe" > "$dir/output" 2>&1
}

ended() { ! grep -qs '^State:[[:space:]]*[^Z]' "/proc/$1/status"; }
only_uninstaller_left() { [ "$(ls -A "$install")" = ZaltemexUninstall.exe ]; }
keys_gone() { for key in $uninstall_keys; do [ ! -e "$store/$key" ] || return 1; done; }
desktop_shortcuts_gone() { [ "$(ls -A "$home/Desktop")" = Other.lnk ]; }

prepare wow6432node software/wow6432node/zaltemex
mkdir -p /Zaltemex && touch /Zaltemex/Zaltemex.lnk
cp "$(command -v sleep)" "$dir/Zaltemex.exe"
"$dir/Zaltemex.exe" 60 & dummy=$! && disown
sleep 0.5
uninstall
check "running Zaltemex.exe is ended" ended $dummy
kill -KILL $dummy 2>/dev/null
check "install folder keeps only ZaltemexUninstall.exe" only_uninstaller_left
check "all four registry keys are deleted" keys_gone
check "product desktop shortcuts are deleted, others stay" desktop_shortcuts_gone
check "pinned taskbar item is unpinned, others stay" test "$(ls -A "$home/$pinned")" = Other.lnk
check "Start menu folder is deleted" test ! -e /Zaltemex
sleep 3
check "ZaltemexUninstall.exe deletes itself after the program ends" test -z "$(ls -A "$install")"

prepare software software/zaltemex
uninstall
check "install path falls back to HKLM\\SOFTWARE" only_uninstaller_left

prepare no-keys
uninstall
check "without product keys the program ends normally" test $? = 0
check "without product keys the install folder is left alone" test -e "$install/sub/data.txt"
check "without product keys desktop shortcuts are still deleted" desktop_shortcuts_gone

prepare no-pinned-folder software/wow6432node/zaltemex nopin
uninstall
check "without a pinned-items folder files, keys and shortcuts are still removed" \
    eval 'only_uninstaller_left && keys_gone && desktop_shortcuts_gone'

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
