#!/bin/sh
# The Subversion server, real: Apache with mod_dav_svn serves REPO at http://127.0.0.1:PORT/svn.
# Usage: serve.sh start REPO PORT | serve.sh stop REPO. Its config, pid and log go to REPO.httpd/.
set -e
R=$(realpath "$2")
D=$R.httpd
if [ "$1" = stop ]; then
    P=$(cat "$D/pid"); kill "$P"
    while kill -0 "$P" 2>/dev/null; do sleep 0.1; done
    exit
fi
M=/usr/lib/apache2/modules
mkdir -p "$D"
cat > "$D/conf" <<CONF
ServerName 127.0.0.1
Listen 127.0.0.1:$3
PidFile $D/pid
ErrorLog $D/log
User www-data
Group www-data
LoadModule mpm_event_module $M/mod_mpm_event.so
LoadModule authz_core_module $M/mod_authz_core.so
LoadModule dav_module $M/mod_dav.so
LoadModule dav_svn_module $M/mod_dav_svn.so
<Location /svn>
DAV svn
SVNPath $R
Require all granted
</Location>
CONF
env -i /usr/sbin/apache2 -f "$D/conf" -k start
until [ -s "$D/pid" ]; do sleep 0.1; done
