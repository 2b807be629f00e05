#!/usr/bin/env bash
# Builds if needed, starts the stand-in servers, the FastCGI server and nginx on 127.0.0.1, prints the address,
# and stops all it started on Ctrl-C.   Usage: ./start.sh [port]   (default 8080)
set -euo pipefail
cd "$(dirname "$0")"
root=$(pwd)
port=${1:-8080}
site=$root/ZaldaLor/src/ZaldaLor/Synchronizer
run=$(mktemp -d /tmp/zaldalor-run.XXXXXX)
export MONO_IOMAP=all
[ -f "$site/bin/ZaldaLor.Synchronizer.dll" ] || dotnet build ZaldaLor.sln -v q -clp:NoSummary

pids=()
stop() {
  nginx -c "$run/nginx.conf" -s quit 2>/dev/null || true
  for p in "${pids[@]}"; do kill "$p" 2>/dev/null || true; done
  wait 2>/dev/null || true
  echo "stopped"
}
trap stop EXIT
trap 'exit 0' INT TERM

for s in JiraServer:$((port + 1)) TfsServer:$((port + 2)) CloudServices:$((port + 3)) DirectoryServer:$((port + 4)) SmtpServer:$((port + 5)); do
  name=${s%%:*}; sport=${s##*:}
  exe=$root/stubs/$name/bin/Debug/$name.exe
  if [ -f "$exe" ]; then
    if [ "$name" = SmtpServer ]; then
      mono "$exe" "$sport" "$run/mails" > "$run/$name.log" 2>&1 &
      echo "$name stand-in: smtp 127.0.0.1:$sport (mails kept in $run/mails)"
    else
      mono "$exe" "$sport" > "$run/$name.log" 2>&1 &
      echo "$name stand-in: http://127.0.0.1:$sport/"
    fi
    pids+=($!)
  fi
done
[ "$port" = 8080 ] || echo "note: Web.config points the outside services at 127.0.0.1:8083, not at the CloudServices stand-in on $((port + 3))"

fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$((port + 1000)) > "$run/fastcgi.log" 2>&1 &
pids+=($!)

cat > "$run/nginx.conf" <<CONF
worker_processes 1;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events { worker_connections 64; }
http {
  access_log $run/nginx-access.log;
  client_body_temp_path $run;
  fastcgi_temp_path $run;
  client_max_body_size 50m;
  server {
    listen 127.0.0.1:$port;
    root $site;
    location / {
      fastcgi_pass 127.0.0.1:$((port + 1000));
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
CONF
nginx -c "$run/nginx.conf"
echo "ZaldaLor Synchronizer: http://127.0.0.1:$port/   (logs in $run; Ctrl-C stops)"
wait "${pids[-1]}"
