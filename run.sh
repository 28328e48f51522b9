#!/usr/bin/env bash
# Builds the add-on, the host stand-in and the example site into out/, and serves or tests it.
#   ./run.sh build   build and assemble the site in out/site
#   ./run.sh start   build, then serve the site on 127.0.0.1:$PORT (default 8085) in the background
#   ./run.sh stop    stop the served site
#   ./run.sh test    build, serve on $PORT, run the tests, stop
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
OUT=$ROOT/out
SITE=$OUT/site
MODULE=$SITE/modules/EPiServer.LiveMonitor
PORT=${PORT:-8085}
FASTCGI_PORT=$((PORT + 1000))

build() {
	dotnet build EPiServer.LiveMonitor.Commerce -nologo -v q -o "$OUT/bin"
	[ -d "$OUT/npm/node_modules/signalr" ] || npm install --prefix "$OUT/npm" --no-save --no-audit --no-fund jquery@3.7.1 signalr@2.4.3 dojo@1.17.3 >/dev/null
	mkdir -p "$SITE/bin" "$MODULE/ClientResources/lib"
	cp -r example/. "$SITE/"
	cp "$OUT"/bin/*.dll "$SITE/bin/"
	for item in LiveMonitor.config module.config Views ClientResources lang; do
		[ -e "EPiServer.LiveMonitor/$item" ] && cp -r "EPiServer.LiveMonitor/$item" "$MODULE/"
	done
	cp "$OUT/npm/node_modules/jquery/dist/jquery.min.js" "$OUT/npm/node_modules/signalr/jquery.signalR.min.js" "$MODULE/ClientResources/lib/"
	rm -rf "$SITE/ClientResources/dojo" && mkdir -p "$SITE/ClientResources" && cp -r "$OUT/npm/node_modules/dojo" "$SITE/ClientResources/dojo"
	sed -i "s#http://127.0.0.1:[0-9]*/#http://127.0.0.1:$PORT/#" "$SITE/Web.config"
}

start() {
	build
	stop
	mkdir -p "$OUT/nginx/logs"
	cat > "$OUT/nginx/nginx.conf" <<CONF
daemon on;
pid $OUT/nginx/nginx.pid;
error_log $OUT/nginx/logs/error.log;
events { worker_connections 256; }
http {
	access_log $OUT/nginx/logs/access.log;
	client_body_temp_path $OUT/nginx/body;
	fastcgi_temp_path $OUT/nginx/fastcgi;
	proxy_temp_path $OUT/nginx/proxy;
	uwsgi_temp_path $OUT/nginx/uwsgi;
	scgi_temp_path $OUT/nginx/scgi;
	server {
		listen 127.0.0.1:$PORT;
		root $SITE;
		location / {
			include /etc/nginx/fastcgi_params;
			fastcgi_param PATH_INFO "";
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
			fastcgi_buffering off;
			fastcgi_read_timeout 300s;
			fastcgi_keep_conn on;
			fastcgi_pass 127.0.0.1:$FASTCGI_PORT;
		}
	}
}
CONF
	setsid fastcgi-mono-server4 /applications=/:"$SITE" /socket=tcp:127.0.0.1:$FASTCGI_PORT > "$OUT/site.log" 2>&1 < /dev/null &
	echo $! > "$OUT/fastcgi.pid"
	nginx -c "$OUT/nginx/nginx.conf"
	for _ in $(seq 1 120); do
		curl -sf -o /dev/null -m 60 "http://127.0.0.1:$PORT/en/" && { echo "Serving http://127.0.0.1:$PORT/ (./run.sh stop to stop)"; return 0; }
		sleep 1
	done
	echo "The site did not start; see $OUT/site.log" >&2
	return 1
}

stop() {
	[ -f "$OUT/nginx/nginx.pid" ] && kill "$(cat "$OUT/nginx/nginx.pid")" 2>/dev/null || true
	[ -f "$OUT/fastcgi.pid" ] && kill -- -"$(cat "$OUT/fastcgi.pid")" 2>/dev/null || true
	rm -f "$OUT/nginx/nginx.pid" "$OUT/fastcgi.pid"
}

test() {
	start
	trap stop EXIT
	dotnet build tests -nologo -v q -o "$OUT/tests"
	LIVEMONITOR_URL="http://127.0.0.1:$PORT/" LIVEMONITOR_SITE="$SITE" mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net452/xunit.console.exe" "$OUT/tests/EPiServer.LiveMonitor.Tests.dll" -noshadow -parallel none | tee "$OUT/tests.log" || true
	# The closing line CI reads: passed and failed counts from the runner's summary.
	sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$OUT/tests.log" | {
		read -r total errors failed skipped || { echo "0 passed, 1 failed"; exit 1; }
		echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
		[ "$((failed + errors))" -eq 0 ]
	}
}

"${1:-start}"
