#!/usr/bin/env bash
# Stand-in game of the sample data (not a real game). It writes its arguments and GALVOLOR_*
# environment to a log under Saved/Logs and exits. In a lobby match (GALVOLOR_LOBBY) the host stays
# for a few seconds while its game server (played by whoever listens on the game port) runs, and a
# member sends "ping" to its travel address and logs the answer. "-crash" leaves a crash folder and
# exits with code 1.
cd "$(dirname "$0")" || exit 2
mkdir -p Saved/Logs
log="Saved/Logs/game-$(date +%s%N).log"
{ echo "args: $*"; env | grep '^GALVOLOR_' | sort; } > "$log"
if [[ "$GALVOLOR_LOBBY" == *'"host":true'* ]]; then
  sleep 6
elif [[ "$GALVOLOR_LOBBY" =~ \"travel\":\"([0-9.]+):([0-9]+) ]]; then
  exec 3<>"/dev/udp/${BASH_REMATCH[1]}/${BASH_REMATCH[2]}"
  printf 'ping\n' >&3
  echo "answer: $(timeout 5 dd bs=1400 count=1 <&3 2>/dev/null)" >> "$log"
fi
for a in "$@"; do
  if [[ "$a" == "-crash" ]]; then
    crash="Saved/Crashes/crash-$(date +%s%N)"
    mkdir -p "$crash"
    echo '<Root><ErrorMessage>Stand-in crash on request</ErrorMessage><CallStack>game.sh!main</CallStack></Root>' > "$crash/CrashContext.runtime-xml"
    exit 1
  fi
done
exit 0
