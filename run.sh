#!/usr/bin/env bash
# ./run.sh test | install | uninstall | serve [PORT]  (see README.md)
set -euo pipefail
top=$(cd "$(dirname "$0")" && pwd)
export MONO_IOMAP=all
case "${1:-}" in
test)
    dotnet build "$top/tests/Tests.csproj"
    mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" "$top/tests/bin/Tests.dll" ;;
install|uninstall)
    # the installer's folder; c: stands for drive C:, registry/ for HKLM, with SharePoint's root in it
    cd "$top/CopyInstaller/bin" && mkdir -p c:
    export MONO_REGISTRY_PATH=$PWD/registry
    key="$MONO_REGISTRY_PATH/LocalMachine/software/microsoft/shared tools/web server extensions/12.0"
    mkdir -p "$key"
    printf '<values>\n<value name="Location"\ntype="string">%s/</value>\n</values>\n' "$top/stubs/12" > "$key/values.xml"
    mono CopyInstaller.exe "$1"
    cat c:/LorlevoCopyInstaller.log ;;
serve)
    # the web application: the page under /_layouts/ of each web, a copy of the sample content, the DLLs
    port=${2:-8080} site=${SITE:-$(mktemp -d)}
    cp -r "$top/stubs/site/." "$site/" && mkdir -p "$site/_layouts" "$site/bin" "$site/tmp"
    cp "$top/Lorlevo.SPS2007.WebControls/LAYOUTS/CopyDocument.aspx" "$site/_layouts/"
    cp "$top"/Lorlevo.SPS2007.WebControls/bin/*.dll "$site/bin/"
    cat > "$site/nginx.conf" <<EOF
daemon off; pid $site/nginx.pid; error_log $site/error.log;
events {}
http {
  access_log off; client_body_temp_path $site/tmp; fastcgi_temp_path $site/tmp;
  server {
    listen 127.0.0.1:$port;
    location / {
      rewrite ^.*(/_layouts/.*)$ \$1 break;
      fastcgi_pass 127.0.0.1:$((port + 1));
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME $site\$fastcgi_script_name;
    }
  }
}
EOF
    fastcgi-mono-server4 --applications=/:"$site" --socket=tcp:127.0.0.1:$((port + 1)) & fcgi=$!
    nginx -c "$site/nginx.conf" & web=$!
    trap 'kill $fcgi $web' EXIT
    query="site=http://127.0.0.1:$port&item=/Shared%20Documents/Report.txt"
    echo "copy: http://127.0.0.1:$port/_layouts/CopyDocument.aspx?$query&action=copy"
    echo "cut:  http://127.0.0.1:$port/_layouts/CopyDocument.aspx?$query&action=cut"
    wait ;;
*)
    sed -n 2p "$0"; exit 2 ;;
esac
