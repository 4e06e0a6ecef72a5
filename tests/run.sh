#!/usr/bin/env bash
# Builds the program and the kernel32 stand-in, then starts the real program as the README does,
# in a temporary folder for each test, acts on that folder and reads what Ant and the program wrote.
set -uo pipefail
cd "$(dirname "$0")/.."
root=$PWD
dotnet build src -c Release -nologo -v q | grep -E "error|Build succeeded" || exit 1
gcc -shared -fPIC -Wall -o stubs/libkernel32.so stubs/kernel32.c -lpthread || exit 1
export LANG=C.UTF-8
wait_for() { # wait_for COMMAND...: true once COMMAND succeeds, false after 20 seconds
  for _ in $(seq 100); do "$@" && return 0; sleep 0.2; done
  return 1
}
Xvfb -noreset -displayfd 3 3>/tmp/watchfile-display.$$ >/dev/null 2>&1 &
xvfb=$!
wait_for test -s /tmp/watchfile-display.$$ || exit 1
export DISPLAY=:$(cat /tmp/watchfile-display.$$)
passed=0 failed=0

pack() { # pack NAME OUTPUT SCRIPTS: a config that concatenates js/SCRIPTS into packs/OUTPUT
  echo "<project default=\"p\"><target name=\"p\"><concat destfile=\"packs/$2\"><filelist dir=\"js\" files=\"$3\"/></concat></target></project>" > "$dir/$1"
}
start() { # start [nopackall|tty]: a folder with three scripts and two configs, and the program watching it
  dir=$(mktemp -d) && mkdir "$dir/js" && mkfifo "$dir/stdin"
  for s in a b c; do echo "var $s = 1;" > "$dir/js/$s.js"; done
  [ "${1:-}" = nopackall ] || pack packAll.xml all.js a.js,b.js,c.js
  pack a.pack.js.xml a.js a.js
  pack b.pack.js.xml b.js b.js
  local run=(env LD_PRELOAD="$root/stubs/libkernel32.so" mono "$root/src/bin/Release/net48/WatchFileAndBuild.exe")
  # tty: on a terminal of its own, as in a console, that takes what is written to the fifo as keys.
  [ "${1:-}" = tty ] && run=(env TERM=xterm script -qefc "${run[*]}" /dev/null)
  # The program ends when its standard input closes: the fifo, opened for reading and writing, stays open.
  (cd "$dir" && exec "${run[@]}" <>"$dir/stdin" >"$dir/out" 2>&1) &
  pid=$!
  wait_for has out 正在监控文件变化 && sleep 1
}
has() { grep -qs -- "$2" "$dir/$1"; }
ant_runs() { grep -c 执行Ant构建 "$dir/out"; }
finish() { # finish NAME CONDITION: counts the test, then stops the program and removes its folder
  if [ "$2" = 0 ]; then passed=$((passed + 1)); echo "ok   $1"
  else failed=$((failed + 1)); echo "FAIL $1"; sed 's/^/    | /' "$dir/out"; fi
  kill -9 "$pid" 2>/dev/null; wait "$pid" 2>/dev/null; rm -rf "$dir"
}

start
has out 正在监控文件变化 && wait_for has packs/all.js "var c"; finish "runs Ant on packAll.xml, then watches" $?

start nopackall
has out 找不到全量打包的配置文件 && echo "var a = 2;" > "$dir/js/a.js" && wait_for has packs/a.js "a = 2"
finish "without packAll.xml says so and still watches" $?

start
# A config that can't be read (a link to nothing) is run and skipped, and the program goes on.
ln -s gone.xml "$dir/c.pack.js.xml" && sleep 2 && echo "var a = 2;" > "$dir/js/a.js"
wait_for has packs/a.js "a = 2" && sleep 3 && runs=$(ant_runs) && sleep 3 && has out 读取打包配置失败 &&
  [ "$(ant_runs)" = "$runs" ] && has out "Ant构建：a.pack.js.xml" && ! has out "Ant构建：b.pack.js.xml"
finish "a script edit runs the configs that name it, no others, and stops" $?

start
echo "var a = 2;" > "$dir/js/a.js" && wait_for has packs/a.js "a = 2" &&
  pack a.pack.js.xml a.js a.js,c.js && wait_for has packs/a.js "c = 1" &&
  echo "var c = 2;" > "$dir/js/c.js" && wait_for has packs/a.js "c = 2"
finish "an edited config is run, and then for a script it now names" $?

start
mkdir "$dir/.svn" "$dir/Packs" && echo x > "$dir/.svn/a.js" && echo x > "$dir/Packs/a.js" && sleep 2 &&
  echo "var b = 2;" > "$dir/js/b.js" && wait_for has packs/b.js "b = 2" && ! has out "a.js"
finish "changes under .svn and packs are skipped, a real edit is built" $?

start tty
printf '\003' >"$dir/stdin" && wait_for eval '! kill -0 $pid 2>/dev/null' && wait "$pid"
[ $? = 130 ] && ! has out Exception
finish "Ctrl+C reaches the handler and ends the program" $?

kill "$xvfb"; rm -f /tmp/watchfile-display.$$
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
