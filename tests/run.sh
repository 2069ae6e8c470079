#!/bin/bash
# Runs the built installer against the stand-ins in stubs/, as the README's start command does.
cd "$(dirname "$0")/.."
set -o pipefail
dotnet build src >/dev/null || exit 1
out=src/bin/Debug/net48
stubs/server.sh $out & server=$!
timeout 60 bash -c 'until echo >/dev/tcp/127.0.0.1/443; do sleep 1; done' 2>/dev/null
kill -0 $server || exit 1
cp $out/CA.cer $out/CA.good
passed=0 failed=0

# Starts the installer with a fresh HOME; a button name, if given, is clicked in the error box.
run() {
	export HOME=$(mktemp -d)
	rm -rf /FinTrade
	(MONO_IOMAP=all MONO_TRACE_LISTENER=Console.Out timeout 60 mono $out/install.exe 2>&1 | cat >$HOME/out) & installer=$!
	[ -z "$1" ] || timeout 60 xdotool search --sync --name "^$1\$" mousemove --window %1 5 5 click 1
	wait $installer; code=$?
}
check() {
	if eval "$1"; then ((passed++)); else ((failed++)); echo "FAIL: $1"; cat $HOME/out; fi
}
holds() { grep -q "$1" $HOME/out; }

run
check 'ls $HOME/.config/.mono/certs/Trust/*.cer >/dev/null && holds "END install application" && holds "Started https://secure.fintrade.example/download/FinTrader/FinTrader.application" && holds ^end'

manifest="stubs/www/download/FinTrader/Application Files/FinTrader_1_0_0_0/FinTrader.exe.manifest"
mv "$manifest" $out/manifest
run OK
mv $out/manifest "$manifest"
check '[ $code = 1 ]'

openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=Other -keyout /dev/null -outform DER -out $out/CA.cer 2>/dev/null
run OK
check '[ $code = 1 ]'

openssl req -x509 -newkey ed25519 -nodes -subj /CN=Other -keyout /dev/null -outform DER -out $out/CA.cer 2>/dev/null
run Abort
check '[ $code = 1 ] && ! holds "BEGIN install application"'
run Ignore
check 'holds "BEGIN install application"'

mv $out/CA.good $out/CA.cer
kill $server
echo "$passed passed, $failed failed"
[ $failed = 0 ]
