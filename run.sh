#!/usr/bin/env bash
# Starts SelraNia.Server: mono-fastcgi-server4 runs the web application (web/) and the admin console
# (web/AB/AdminConsole/, at /AB/AdminConsole/), and nginx serves them on
# 127.0.0.1:${PORT:-8080}; beside them the jobs host (src/SelraNia.Jobs: schedulers, queue worker, transfer queue,
# archive moves) runs under mono with the same settings. Ctrl-C or a kill stops all. Builds first when a build is missing.
set -eu
root=$(cd "$(dirname "$0")" && pwd)
port=${PORT:-8080}
fcgi=${FCGI_PORT:-9000}
jobs_bin="$root/src/SelraNia.Jobs/bin"
[ -f "$root/web/bin/SelraNia.Server.dll" ] && [ -f "$jobs_bin/SelraNia.Jobs.exe" ] || dotnet build "$root/src/SelraNia.Jobs/SelraNia.Jobs.csproj" -nologo -v q
ln -sfn ../../bin "$root/web/AB/AdminConsole/bin"
run=$(mktemp -d)
cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
  access_log off;
  client_body_temp_path $run/body; fastcgi_temp_path $run/fastcgi; proxy_temp_path $run/proxy;
  uwsgi_temp_path $run/uwsgi; scgi_temp_path $run/scgi;
  server {
    listen 127.0.0.1:$port;
    root $root/web;
    # One WebUrl, http://<host>/AB: the dashboard at /AB/Dashboard/ (the code writes /AB/Dashboard/ and, for its hub,
    # /AB/dashboard/signalr: both spellings reach the one application) and the admin console at /AB/AdminConsole/.
    location ~* ^/AB/Dashboard(/|\$) {
      rewrite ^/AB/[^/]+(.*)\$ /AB/Dashboard\$1 break;
      fastcgi_pass 127.0.0.1:$fcgi;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
    location /AB/AdminConsole/ {
      fastcgi_pass 127.0.0.1:$fcgi;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
CONF
fastcgi-mono-server4 /applications=/AB/Dashboard:"$root/web",/AB/AdminConsole:"$root/web/AB/AdminConsole" /socket=tcp:127.0.0.1:$fcgi &
fastcgi=$!
nginx -c "$run/nginx.conf" &
web=$!
(cd "$jobs_bin" && exec mono SelraNia.Jobs.exe) &
jobs=$!
trap 'kill $web $fastcgi $jobs 2>/dev/null; wait; rm -rf "$run"' EXIT
trap 'exit 0' INT TERM
echo "SelraNia.Server on http://127.0.0.1:$port/AB/Dashboard/ and http://127.0.0.1:$port/AB/AdminConsole/"
wait
