#!/usr/bin/env bash
# Stand-in for Active Directory: Debian's OpenLDAP slapd on ldap://127.0.0.1:389/ and
# ldaps://127.0.0.1:636/, suffix dc=example,dc=org, root cn=admin,dc=example,dc=org (secret), one
# user cn=alice,dc=example,dc=org (alice-pass), a fresh self-signed certificate, and a root DSE
# with the Active Directory attributes the program shows. Run again, it replaces the slapd it
# started before. Everything it writes stays in one work folder outside the checkout.
set -eu
dir=${TMPDIR:-/tmp}/ldap-validator-directory
if [ -f "$dir/slapd.pid" ]; then
  pid=$(cat "$dir/slapd.pid")
  kill "$pid" 2>/dev/null || true
  while kill -0 "$pid" 2>/dev/null; do sleep 0.2; done
fi
rm -rf "$dir" && mkdir -p "$dir/db"

openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj /CN=localhost \
  -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
  -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null

cat > "$dir/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
attributetype ( 2.25.51713408771380412469264373212316341001.1 NAME 'dnsHostName' SUP name )
attributetype ( 2.25.51713408771380412469264373212316341001.2 NAME 'defaultNamingContext' SUP name )
attributetype ( 2.25.51713408771380412469264373212316341001.3 NAME 'rootDomainNamingContext' SUP name )
attributetype ( 2.25.51713408771380412469264373212316341001.4 NAME 'configurationNamingContext' SUP name )
attributetype ( 2.25.51713408771380412469264373212316341001.5 NAME 'domainControllerFunctionality' SUP name )
attributetype ( 2.25.51713408771380412469264373212316341001.6 NAME 'serverName' SUP name )
pidfile $dir/slapd.pid
argsfile $dir/slapd.args
modulepath /usr/lib/ldap
moduleload back_mdb
TLSCertificateFile $dir/cert.pem
TLSCertificateKeyFile $dir/key.pem
rootDSE $dir/rootdse.ldif
database mdb
suffix "dc=example,dc=org"
rootdn "cn=admin,dc=example,dc=org"
rootpw secret
directory $dir/db
CONF

cat > "$dir/rootdse.ldif" <<LDIF
dn:
dnsHostName: localhost
defaultNamingContext: dc=example,dc=org
rootDomainNamingContext: dc=example,dc=org
configurationNamingContext: cn=Configuration,dc=example,dc=org
domainControllerFunctionality: 7
serverName: cn=localhost,cn=Servers,cn=Configuration,dc=example,dc=org
LDIF

slapadd -f "$dir/slapd.conf" <<LDIF
dn: dc=example,dc=org
objectClass: dcObject
objectClass: organization
dc: example
o: Example

dn: cn=alice,dc=example,dc=org
objectClass: person
cn: alice
sn: Alice
userPassword: alice-pass
LDIF

slapd -f "$dir/slapd.conf" -h "ldap://127.0.0.1:389/ ldaps://127.0.0.1:636/"
for _ in $(seq 50); do [ -f "$dir/slapd.pid" ] && exit 0; sleep 0.2; done
echo "slapd did not start; see: slaptest -f $dir/slapd.conf -u" >&2
exit 1
