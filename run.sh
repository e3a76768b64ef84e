#!/usr/bin/env bash
# Starts the host stand-in on a plugin (the plugin stand-in unless one is named); the host starts
# Program.exe under i386 Mono, both through qemu-i386, and reads its commands from standard input.
here=$(cd "$(dirname "$0")" && pwd)
MONO32=${MONO32:-/opt/mono-i386}
export MONO_CONFIG=$MONO32/config MONO_THREADS_SUSPEND=hybrid
exec qemu-i386 "$here/build/host" "${1:-$here/build/libplugin.so}" \
  qemu-i386 "$MONO32/usr/bin/mono-sgen" "$here/build/Program.exe"
