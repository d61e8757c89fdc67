# The stand-in VPN server's login check: a username and password pass only while creds/USERNAME
# holds that password. The API stand-in writes that file when it leases and removes it when the
# lease ends. Called by OpenVPN with the credentials folder and a file of username, then password.
{ read -r user; read -r pass; } < "$2"
[ -n "$user" ] && [ -f "$1/$user" ] && [ "$(cat "$1/$user")" = "$pass" ]
