#!/bin/bash
# Stand-in farm: lays out a SharePoint farm in FARM (registry, stsadm, the web application), installs
# AutoRefPackage.wsp there with the real installer and serves the web application on 127.0.0.1:PORT
# with Debian's fastcgi-mono-server4 behind nginx. Usage: start.sh FARM [PORT]
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
mkdir -p "$1"
farm=$(cd "$1" && pwd)
port=${2:-8080}
reg="$farm/registry/LocalMachine/software/microsoft/shared tools/web server extensions/12.0"
mkdir -p "$reg" "$farm/12/bin" "$farm/12/TEMPLATE/LAYOUTS" "$farm/wwwroot/bin" "$farm/tmp"
echo "<values><value name=\"Location\" type=\"string\">$farm/12/</value></values>" > "$reg/values.xml"
cp "$top"/build/{stsadm.exe,EventHost.exe,Microsoft.SharePoint.dll} "$farm/12/bin/"
cp "$top"/build/{Microsoft.SharePoint.dll,Microsoft.JScript.dll} "$top/stubs/web/web.config" "$farm/wwwroot/bin/"
mv "$farm/wwwroot/bin/web.config" "$farm/wwwroot/"
cp "$top/stubs/web/application.master" "$farm/12/TEMPLATE/LAYOUTS/"
ln -sfn "$farm/12/TEMPLATE/LAYOUTS" "$farm/wwwroot/_layouts"
cp "$top"/build/{AutoNumInstaller.exe,AutoRefPackage.wsp} "$farm/"
cd "$farm"
export MONO_REGISTRY_PATH="$farm/registry" SP_FARM="$farm"
mono AutoNumInstaller.exe install
cat > nginx.conf <<CONF
pid $farm/nginx.pid;
error_log $farm/nginx-error.log;
events {}
http {
  access_log off;
  client_body_temp_path $farm/tmp;
  fastcgi_temp_path $farm/tmp;
  server {
    listen 127.0.0.1:$port;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:$((port + 1));
    }
  }
}
CONF
nohup fastcgi-mono-server4 /applications=/:"$farm/wwwroot/" /socket=tcp:127.0.0.1:$((port + 1)) > fastcgi.log 2>&1 &
echo $! > fastcgi.pid
nginx -c "$farm/nginx.conf" -p "$farm"
echo "Settings page: http://127.0.0.1:$port/_layouts/ws_autorefconfig.aspx"
