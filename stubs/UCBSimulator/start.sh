#!/bin/bash
# Starts the control-board stand-in (UCBSimulator) behind a socat pty pair in DIR (default /tmp/ucbsim).
# The kiosk (or serial tester) then runs with UCB_PORT=DIR/ucb. Test inputs are read from standard input
# (type them, or: tail -f DIR/input | start.sh DIR  and  echo "coin 25" >> DIR/input); "quit" stops both.
DIR=${1:-/tmp/ucbsim}
mkdir -p "$DIR"
socat pty,raw,echo=0,link="$DIR/ucb" pty,raw,echo=0,link="$DIR/sim" &
SOCAT=$!
trap 'kill $SOCAT' EXIT
while [ ! -e "$DIR/sim" ]; do sleep 0.1; done
echo "UCB_PORT=$DIR/ucb"
dotnet run --project "$(dirname "$0")" ${ARTIFACTS:+--artifacts-path "$ARTIFACTS"} -- "$DIR/sim"
