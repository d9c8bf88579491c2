#!/usr/bin/env bash
# Installs the stand-ins of the station's KeyShield SSO client as its installer would (see
# kernel32.c and kshieldapi.c), then runs the given command with them:
#   stubs/with-keyshield.sh COMMAND [ARGS...]
# Mono keeps the registry in files under MONO_REGISTRY_PATH and finds kernel32's functions in
# the process, so the kernel32 stand-in is preloaded.
set -e
here=$(cd "$(dirname "$0")" && pwd)
out="$here/bin"
key="$out/registry/LocalMachine/software/cyvarel/keyshield sso client"
mkdir -p "$key"
gcc -shared -fPIC -o "$out/libkernel32.so" "$here/kernel32.c" -ldl
gcc -shared -fPIC -o "$out/libkshieldapi.so" "$here/kshieldapi.c"
cat > "$key/values.xml" <<XML
<values>
<value name="api" type="string">$out/libkshieldapi.so</value>
</values>
XML
export MONO_REGISTRY_PATH="$out/registry" LD_PRELOAD="$out/libkernel32.so"
exec "$@"
