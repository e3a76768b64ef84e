#!/usr/bin/env bash
# Installs what runs the 32-bit helper here, the same on x86 and Arm (run as root; may run again):
# qemu-i386 from bookworm-backports, Debian's i386 Mono extracted into $MONO32 beside the native
# mono-runtime's class libraries, the i386 libraries Mono needs, the i686 cross compiler, and a
# Mono config that points at the i386 libraries.
set -e
MONO32=${MONO32:-/opt/mono-i386}
src=/etc/apt/sources.list.d/debian.sources
if [ ! -f /etc/apt/sources.list.d/backports.sources ]; then
  awk 'NF==0{exit} /^Suites:/{print "Suites: bookworm-backports"; next} {print}' $src \
    > /etc/apt/sources.list.d/backports.sources
fi
dpkg --add-architecture i386
apt-get update
DEBIAN_FRONTEND=noninteractive apt-get install -y -t bookworm-backports qemu-user
DEBIAN_FRONTEND=noninteractive apt-get install -y mono-runtime libc6:i386 zlib1g:i386 \
  libgssapi-krb5-2:i386 gcc-i686-linux-gnu libc6-dev-i386-cross make
if [ ! -x $MONO32/usr/bin/mono-sgen ]; then
  mkdir -p $MONO32 && cd $MONO32
  apt-get download mono-runtime-sgen:i386 mono-runtime-common:i386
  for d in *.deb; do dpkg-deb -x "$d" .; done
  rm -f *.deb
fi
sed "s|\$mono_libdir|$MONO32/usr/lib|g" /etc/mono/config > $MONO32/config
