#!/bin/bash
# Stand-in for Active Directory (the Samba AD DC of start-dc.sh): the directory data the
# connector's jobs read - proxy computers with their serviceConnectionPoints (PROXY1 enabled, on 127.0.0.3
# in Branch-Site; PROXY2 disabled; PROXY3 enabled with a URI on 127.0.0.1, in this computer's site, where nothing
# listens), a second site with a site link and cost, subnets holding this machine's loopback (127.0.0.0/8 in
# Default-First-Site-Name, 127.0.0.3/32 in Branch-Site), this computer's own account (its host name, upper case,
# cut to 15 characters), and the forest trust partner.example.
# Added as Administrator (NTLM/Kerberos over LDAP via ldbadd),
# except the trustedDomain which Samba refuses over LDAP ("LSA objectclasses cannot be
# created or changed over LDAP") and is therefore written to sam.ldb directly (root, local).
# Idempotent: each entry is only added if missing.
set -euo pipefail
BASE=${SAMBA_BASE:-/tmp/taldano-dc}
ADMINPASS=${SAMBA_ADMINPASS:-'Taldano-Adm1n!'}
NC=DC=taldano,DC=test
CFG=CN=Configuration,$NC
export KRB5_CONFIG=$BASE/private/krb5.conf   # the provisioned one; /etc/krb5.conf untouched
URL=ldap://dc1.taldano.test
CRED=(-U "TALDANO\\Administrator%$ADMINPASS")

exists() { ldbsearch -H "$1" "${CRED[@]}" -b "$2" -s base dn 2>/dev/null | grep -q '^dn:'; }
add() {  # add URL  (LDIF on stdin, one entry; DN is its first line)
  local ldif; ldif=$(cat); local dn=${ldif%%$'\n'*}; dn=${dn#dn: }
  if exists "$1" "$dn"; then echo "exists: $dn"; else echo "$ldif" | ldbadd -H "$1" "${CRED[@]}" >/dev/null && echo "added:  $dn"; fi
}

COMPUTER=$(hostname | cut -d. -f1 | tr '[:lower:]' '[:upper:]' | cut -c1-15)
add $URL <<LDIF
dn: CN=$COMPUTER,CN=Computers,$NC
objectClass: computer
sAMAccountName: $COMPUTER\$
userAccountControl: 4096
LDIF
add $URL <<LDIF
dn: CN=PROXY1,CN=Computers,$NC
objectClass: computer
sAMAccountName: PROXY1\$
userAccountControl: 4096
dNSHostName: proxy1.taldano.test
LDIF
add $URL <<LDIF
dn: CN=ZenmezoProxy,CN=PROXY1,CN=Computers,$NC
objectClass: serviceConnectionPoint
keywords: zenmezo.proxyScp:true
keywords: zenmezo.proxyUri:net.tcp://127.0.0.3:9521/OnPremRpc
keywords: zenmezo.proxySPN:TrinidadProxyRpc/dc1.taldano.test
serviceDNSName: proxy1.taldano.test
serviceBindingInformation: net.tcp://127.0.0.3:9521/OnPremRpc
LDIF
# a disabled computer (4098 = WORKSTATION_TRUST_ACCOUNT|ACCOUNTDISABLE) with its own SCP:
# the connector must skip SCPs under disabled computers
add $URL <<LDIF
dn: CN=PROXY2,CN=Computers,$NC
objectClass: computer
sAMAccountName: PROXY2\$
userAccountControl: 4098
dNSHostName: proxy2.taldano.test
LDIF
add $URL <<LDIF
dn: CN=ZenmezoProxy,CN=PROXY2,CN=Computers,$NC
objectClass: serviceConnectionPoint
keywords: zenmezo.proxyScp:true
keywords: zenmezo.proxyUri:net.tcp://127.0.0.1:9522/OnPremRpc
keywords: zenmezo.proxySPN:TrinidadProxyRpc/proxy2.taldano.test
serviceDNSName: proxy2.taldano.test
serviceBindingInformation: net.tcp://127.0.0.1:9522/OnPremRpc
LDIF
add $URL <<LDIF
dn: CN=PROXY3,CN=Computers,$NC
objectClass: computer
sAMAccountName: PROXY3\$
userAccountControl: 4096
dNSHostName: proxy3.taldano.test
LDIF
add $URL <<LDIF
dn: CN=ZenmezoProxy,CN=PROXY3,CN=Computers,$NC
objectClass: serviceConnectionPoint
keywords: zenmezo.proxyScp:true
keywords: zenmezo.proxyUri:net.tcp://127.0.0.1:9523/OnPremRpc
keywords: zenmezo.proxySPN:TrinidadProxyRpc/proxy3.taldano.test
serviceDNSName: proxy3.taldano.test
serviceBindingInformation: net.tcp://127.0.0.1:9523/OnPremRpc
LDIF
add $URL <<LDIF
dn: CN=Branch-Site,CN=Sites,$CFG
objectClass: site
LDIF
add $URL <<LDIF
dn: CN=NTDS Site Settings,CN=Branch-Site,CN=Sites,$CFG
objectClass: nTDSSiteSettings
LDIF
add $URL <<LDIF
dn: CN=Servers,CN=Branch-Site,CN=Sites,$CFG
objectClass: serversContainer
LDIF
add $URL <<LDIF
dn: CN=127.0.0.0/8,CN=Subnets,CN=Sites,$CFG
objectClass: subnet
siteObject: CN=Default-First-Site-Name,CN=Sites,$CFG
location: Loopback/Lab
LDIF
add $URL <<LDIF
dn: CN=127.0.0.3/32,CN=Subnets,CN=Sites,$CFG
objectClass: subnet
siteObject: CN=Branch-Site,CN=Sites,$CFG
location: Branch/Lab
LDIF
add $URL <<LDIF
dn: CN=HQ-BRANCH,CN=IP,CN=Inter-Site Transports,CN=Sites,$CFG
objectClass: siteLink
siteList: CN=Default-First-Site-Name,CN=Sites,$CFG
siteList: CN=Branch-Site,CN=Sites,$CFG
cost: 50
replInterval: 15
LDIF
# trustedDomain: local sam.ldb; securityIdentifier is required (winbindd, if enabled,
# aborts samba on a trust without SID); string SID form, the base64 form silently failed.
add "$BASE/private/sam.ldb" <<LDIF
dn: CN=partner.example,CN=System,$NC
objectClass: trustedDomain
trustPartner: partner.example
flatName: PARTNER
trustDirection: 3
trustType: 2
trustAttributes: 8
securityIdentifier: S-1-5-21-1111-2222-3333
LDIF
