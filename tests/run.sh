#!/usr/bin/env bash
# Builds Updater and SampleApp (as 1.0.0.0 and 2.0.0.0), then runs Updater.exe as a user would,
# one case per job, each in a fresh folder with its own Updater.exe, app/ and share/.
set -u
cd "$(dirname "$0")/.."
ROOT=$(mktemp -d)
trap 'rm -rf "$ROOT"' EXIT
dotnet build src -c Release -nologo -v q || exit 1
for v in 1 2; do
    dotnet build tests/SampleApp -c Release -nologo -v q -p:FileVersion=$v.0.0.0 -o "$ROOT/v$v" || exit 1
done
V1=$ROOT/v1/SampleApp.exe
V2=$ROOT/v2/SampleApp.exe
passed=0 failed=0

new_case() {
    T=$(mktemp -d -p "$ROOT")
    mkdir "$T/app" "$T/share"
    cp src/bin/Release/net48/Updater.exe "$T/"
    LOCAL=$T/app/SampleApp.exe REMOTE=$T/share/SampleApp.exe
}
# Run from the repo, not from $T; exit 124 means the window never closed. About one start in
# 500 here, Mono cannot open the fresh Xvfb display before Updater does anything: that start is
# tried again (a hang is not).
run_updater() {
    for _ in 1 2; do
        timeout 20 xvfb-run -a mono "$T/Updater.exe" "$@" >"$T/out" 2>&1; RC=$?
        grep -q "Could not open display" "$T/out" || break
    done
}
logged() { grep -qF "$1" "$T/Updater.log" 2>/dev/null; }
app_files() { [ "$(cd "$T/app" && LC_ALL=C ls | tr '\n' ' ')" = "$1" ]; }
# Waits up to 5 s for SampleApp to report version $1, started in app/.
started() {
    for _ in $(seq 50); do
        [ "$(cat "$T/app/started.txt" 2>/dev/null)" = "$1"$'\n'"$T/app" ] && return 0
        sleep 0.1
    done
    return 1
}
check() {
    if "$2"; then
        echo "PASS $1"; passed=$((passed + 1))
    else
        echo "FAIL $1 (exit $RC)"; sed 's/^/    /' "$T/Updater.log" "$T/out" 2>/dev/null; failed=$((failed + 1))
    fi
}

update() {
    new_case; cp "$V1" "$LOCAL"; cp "$V2" "$REMOTE"
    run_updater app/SampleApp.exe "$REMOTE"
    [ $RC = 0 ] && logged "$LOCAL atualizado de 1.0.0.0 para 2.0.0.0" && started 2.0.0.0 \
        && cmp -s "$LOCAL" "$V2" && cmp -s "$T/app/SampleApp-1.0.0.0.exe" "$V1" \
        && app_files "SampleApp-1.0.0.0.exe SampleApp.exe started.txt "
}
up_to_date() {
    new_case; cp "$V1" "$LOCAL"; cp "$V1" "$REMOTE"
    run_updater "$LOCAL" "$REMOTE"
    [ $RC = 0 ] && started 1.0.0.0 && [ ! -e "$T/Updater.log" ] && app_files "SampleApp.exe started.txt "
}
remote_missing() {
    new_case; cp "$V1" "$LOCAL"
    run_updater "$LOCAL" "$REMOTE"
    [ $RC = 0 ] && logged "Não foi possível confirmar a versão remota" && started 1.0.0.0 \
        && cmp -s "$LOCAL" "$V1" && app_files "SampleApp.exe started.txt "
}
remote_silent() {
    new_case; cp "$V1" "$LOCAL"; mkfifo "$REMOTE"
    run_updater "$LOCAL" "$REMOTE"
    [ $RC = 0 ] && logged "Tempo esgotado ao verificar versão remota." && started 1.0.0.0 && cmp -s "$LOCAL" "$V1"
}
local_missing() {
    new_case; cp "$V2" "$REMOTE"
    run_updater "$LOCAL" "$REMOTE"
    [ $RC = 0 ] && logged "atualizado de 0.0.0.0 para 2.0.0.0" && started 2.0.0.0 \
        && cmp -s "$LOCAL" "$V2" && app_files "SampleApp.exe started.txt "
}
one_argument() {
    new_case; cp "$V1" "$LOCAL"
    run_updater "$LOCAL"
    sleep 1
    [ $RC = 1 ] && logged "ERROR: Expected 2 arguments" && [ ! -e "$T/app/started.txt" ]
}
failed_update() {
    new_case; cp "$V1" "$LOCAL"; cp "$V2" "$REMOTE"; mkdir "$LOCAL.new"
    run_updater "$LOCAL" "$REMOTE"
    [ $RC = 0 ] && logged "Falha ao atualizar" && started 1.0.0.0 && cmp -s "$LOCAL" "$V1" \
        && app_files "SampleApp.exe SampleApp.exe.new started.txt "
}
nothing_to_start() {
    for _ in $(seq 10); do
        new_case
        run_updater "$LOCAL" "$REMOTE"
        [ $RC = 0 ] && logged "ERROR: Local exe not found, cannot launch" || return 1
    done
}

check "a. update: newer remote copied in, old kept as backup" update
check "b. already up to date: nothing copied" up_to_date
check "c. remote missing: local kept" remote_missing
check "d. remote does not answer: times out, local kept" remote_silent
check "e. local missing: remote copied in" local_missing
check "f. one argument only: exit 1" one_argument
check "g. failed update: local put back" failed_update
check "h. nothing to start: window closes (10 runs)" nothing_to_start
echo "$passed passed, $failed failed"
[ $failed = 0 ]
