#!/usr/bin/env bash
# Builds the add-on, fills the example site's bin folder and serves the site with Mono's FastCGI
# server behind nginx until Ctrl-C.
# Settings (environment): FEYDRA_PORT (default 8080), FEYDRA_FASTCGI_PORT (default FEYDRA_PORT+1),
# FEYDRA_SITE (default ./example), FEYDRA_NO_BUILD=1 to use the assemblies already built.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
port=${FEYDRA_PORT:-8080}
fcgi_port=${FEYDRA_FASTCGI_PORT:-$((port + 1))}
site=$(cd "${FEYDRA_SITE:-$root/example}" && pwd)

if [ "${FEYDRA_NO_BUILD:-}" != 1 ]; then
    dotnet build "$root/Feydra.sln" -v quiet -nologo
fi
mkdir -p "$site/bin"
for dir in "$root"/Cyrebex.Feydra.UI/bin/Debug/net48 "$root"/Cyrebex.Feydra.SC/bin/Debug/net48; do
    [ -d "$dir" ] && cp "$dir"/*.dll "$site/bin/"
done

run=$(mktemp -d)
mkdir -p "$run/tmp"
cat > "$run/nginx.conf" <<CONF
daemon off;
user root;
worker_processes 1;
pid $run/nginx.pid;
error_log $run/error.log;
events { worker_connections 64; }
http {
    access_log $run/access.log;
    client_body_temp_path $run/tmp/body;
    proxy_temp_path $run/tmp/proxy;
    fastcgi_temp_path $run/tmp/fastcgi;
    uwsgi_temp_path $run/tmp/uwsgi;
    scgi_temp_path $run/tmp/scgi;
    server {
        listen 127.0.0.1:$port;
        root $site;
        location ~* ^/(bin|App_Data)(/|\$) { return 404; }
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$fcgi_port;
        }
    }
}
CONF

# Backslashes in the add-on's paths, and no restart loop on the web.config files it writes.
export MONO_IOMAP=all MONO_MANAGED_WATCHER=disabled
fastcgi-mono-server4 /applications=/:"$site"/ /socket=tcp:127.0.0.1:$fcgi_port &
fcgi=$!
nginx -c "$run/nginx.conf" -p "$run" &
web=$!
stop() { kill $web $fcgi 2>/dev/null; wait $web $fcgi 2>/dev/null; rm -rf "$run"; }
trap stop EXIT
trap 'exit 0' INT TERM
echo "Serving $site at http://127.0.0.1:$port/Feydra (Ctrl-C stops)"
wait -n $web $fcgi
