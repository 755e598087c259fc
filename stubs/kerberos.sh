# Stand-in: a throwaway MIT Kerberos realm on a loopback port, so that SqlClient under Mono gets a
# ticket for integrated logins to the SQL Server stand-in (tests and the example only).
# Source it: `. stubs/kerberos.sh [port]`. It installs Debian's Kerberos packages when missing,
# starts a KDC, adds a user and the service MSSQLSvc/localhost:<port> (default 14330), runs kinit,
# and exports KRB5_CONFIG, KRB5CCNAME and STANDIN_PORT.
STANDIN_PORT=${1:-${STANDIN_PORT:-14330}}
command -v krb5kdc >/dev/null || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y krb5-kdc krb5-admin-server krb5-user; }
krb_dir=$(mktemp -d)
krb_port=${STANDIN_KDC_PORT:-17088}
krb_password=$(head -c 12 /dev/urandom | od -An -tx1 | tr -d ' \n')
cat > "$krb_dir/krb5.conf" <<CONF
[libdefaults]
    default_realm = STANDIN.TEST
    dns_lookup_kdc = false
    dns_lookup_realm = false
    dns_canonicalize_hostname = false
    rdns = false
[realms]
    STANDIN.TEST = {
        kdc = localhost:$krb_port
    }
[domain_realm]
    localhost = STANDIN.TEST
CONF
cat > "$krb_dir/kdc.conf" <<CONF
[kdcdefaults]
    kdc_listen = localhost:$krb_port
    kdc_tcp_listen = localhost:$krb_port
[realms]
    STANDIN.TEST = {
        database_name = $krb_dir/principal
        key_stash_file = $krb_dir/stash
        acl_file = $krb_dir/kadm5.acl
    }
CONF
export KRB5_CONFIG="$krb_dir/krb5.conf" KRB5_KDC_PROFILE="$krb_dir/kdc.conf" KRB5CCNAME="FILE:$krb_dir/ccache" STANDIN_PORT
kdb5_util create -s -r STANDIN.TEST -P "$krb_password" >/dev/null 2>&1
kadmin.local -q "addprinc -pw $krb_password standin" >/dev/null 2>&1
kadmin.local -q "addprinc -randkey MSSQLSvc/localhost:$STANDIN_PORT" >/dev/null 2>&1
[ -f /tmp/standin-krb5kdc.pid ] && kill "$(cat /tmp/standin-krb5kdc.pid)" 2>/dev/null && sleep 1
krb5kdc -P /tmp/standin-krb5kdc.pid
echo "$krb_password" | kinit standin >/dev/null
