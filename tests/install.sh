#!/usr/bin/env bash
# Runs the built installer as a user does: keys on standard input, HOME and the working folder
# in a temporary folder, http_proxy at the download server's stand-in.
root=$(cd "$(dirname "$0")/.." && pwd)
tmp=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$tmp"' EXIT
passed=0 failed=0

check() {  # check DESCRIPTION COMMAND...
    if "${@:2}"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi
}

serve() {  # serve FOLDER: starts the stand-in on a free port and sets $proxy at it
    python3 "$root/stubs/download_server.py" "$1" 0 > "$1.address" 2> /dev/null &
    for _ in $(seq 100); do [ -s "$1.address" ] && break; sleep 0.1; done
    proxy=http://127.0.0.1:$(sed 's/.*://' "$1.address")
}

install() {  # install NAME: runs the installer in $tmp/NAME
    home=$tmp/$1/home work=$tmp/$1/work
    mkdir -p "$home" "$work"
    out=$(cd "$work" && printf 'ab' | HOME=$home http_proxy=$proxy timeout 120 mono "$root/src/bin/Debug/net48/Installer.exe" 2>&1)
    rc=$?
    folder=$work/'C:\BELRIDEX'
    check "$1: exit code 0" test "$rc" = 0
    check "$1: closing message" grep -qF 'has been installed. Have fun!' <<< "$out"
    check "$1: version file holds 1" test "$(cat "$work/C:\\BELRIDEX\\currentVersion.txt")" = 1
}

# The install: registry keys, unpacked files and folders, an entry outside the folder skipped.
mkdir -p "$tmp/server/Game/Versions"
python3 - "$tmp/server/Game/Versions/Base.zip" <<'PY'
import sys, zipfile
with zipfile.ZipFile(sys.argv[1], "w") as z:
    z.writestr("root.txt", "at the root")
    z.writestr("folder/", "")
    z.writestr("folder/inner.txt", "in the folder")
    z.writestr("bare/inner.txt", "no folder entry")
    z.writestr("../outside.txt", "outside")
PY
serve "$tmp/server"
install ok
keys=$home/.mono/registry/CurrentUser/software/classes/belridex
uri=$(tr -d '\n' < "$keys/values.xml") command=$(tr -d '\n' < "$keys/shell/open/command/values.xml")
check "URI key names the protocol" grep -qF '<value name=""type="string">URL:BELRIDEX Protocol</value>' <<< "$uri"
check "URI key is a URL protocol" grep -qF '<value name="URL Protocol"type="string"/>' <<< "$uri"
check "open command starts the launcher" grep -qF \
    '<value name=""type="string">&quot;C:\BELRIDEX\BelridexLauncher.exe&quot; &quot;%1&quot;</value>' <<< "$command"
check "file at the root unpacked" test "$(cat "$folder/root.txt")" = "at the root"
check "file in a folder unpacked" test "$(cat "$folder/folder/inner.txt")" = "in the folder"
check "file without a folder entry unpacked" test "$(cat "$folder/bare/inner.txt")" = "no folder entry"
check "entry outside the folder skipped" test -z "$(find "$tmp/ok" -name outside.txt)"
check "Base.zip deleted" test -z "$(find "$tmp/ok" -name '*Base.zip')"

# A failed download is reported, and the install goes on.
mkdir "$tmp/empty"
serve "$tmp/empty"
install 404
check "404: error reported" grep -qF 'An error occurred: ' <<< "$out"
kill $! && wait $!  # the second stand-in; its port is now closed
install unreachable
check "unreachable: error reported" grep -qF 'An error occurred: ' <<< "$out"

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
