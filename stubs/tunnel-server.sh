#!/usr/bin/env bash
# Stand-in for the remote SSL tunnel servers, which sit in the operator's data centre and can't be
# had here. It makes a throwaway certificate with openssl and runs socat as a TLS listener on
# ADDRESS:PORT, handing each connection to a plain local service: an echo, unless another socat
# address is given (such as "SYSTEM:tee -a received.log", an echo that also keeps what arrives).
# Usage: stubs/tunnel-server.sh ADDRESS PORT [SOCAT-ADDRESS]
set -eu
dir=$(mktemp -d)
trap 'rm -rf "$dir"' EXIT
openssl req -x509 -newkey rsa:2048 -nodes -keyout "$dir/key.pem" -out "$dir/cert.pem" -subj /CN=localhost -days 30 2>/dev/null
socat "OPENSSL-LISTEN:$2,bind=$1,fork,reuseaddr,cert=$dir/cert.pem,key=$dir/key.pem,verify=0" "${3:-SYSTEM:cat}"
