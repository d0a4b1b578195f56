#!/bin/sh
# Builds the user32 stand-in (user32.c) and registers it with Mono in ~/.mono/config.
set -e
mkdir -p "$HOME/.mono"
gcc -shared -fPIC -O2 -o "$HOME/.mono/libuser32.so" "$(dirname "$0")/user32.c"
cat > "$HOME/.mono/config" <<CONFIG
<configuration>
  <dllmap dll="i:user32.dll" target="$HOME/.mono/libuser32.so" os="!windows"/>
</configuration>
CONFIG
