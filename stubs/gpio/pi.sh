#!/usr/bin/env bash
# Stand-in for a Raspberry Pi 3's GPIO block: runs a command as on a Pi 3 (as root). In a private
# mount namespace /proc/cpuinfo names a Pi 3 B board and /dev/gpiomem is a register file that
# gpioemu.py keeps in step; libgpiod.so.2 is a stand-in too. Nothing is created in the host's /dev.
#
#   stubs/gpio/pi.sh dotnet run --project FRStackWebApi/src/FRStackWebApi -- ...
#   python3 stubs/gpio/gpioemu.py set 17 1 | show     (from another terminal)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dir=${GPIO_STANDIN:-/tmp/gpio-standin}
export GPIO_STANDIN=$dir
mkdir -p "$dir"

# A fresh register file of one page, the board line, and the libgpiod stand-in.
head -c "$(getconf PAGESIZE)" /dev/zero > "$dir/gpiomem"
{ cat /proc/cpuinfo; printf '\nHardware\t: BCM2835\nRevision\t: a02082\n'; } > "$dir/cpuinfo"
cc -shared -fPIC -o "$dir/libgpiod.so.2" "$here/libgpiod.c"

python3 "$here/gpioemu.py" run &
emulator=$!
trap 'kill $emulator' EXIT

export LD_LIBRARY_PATH="$dir${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
unshare -m bash -c '
  set -e
  dir=$GPIO_STANDIN
  mount --make-rprivate /
  mkdir -p "$dir/mnt"
  mount -t tmpfs tmpfs "$dir/mnt"
  mkdir -p "$dir/mnt/upper" "$dir/mnt/work" "$dir/mnt/pts" "$dir/mnt/shm"
  mount --bind /dev/pts "$dir/mnt/pts"
  mount --bind /dev/shm "$dir/mnt/shm"
  mount -t overlay overlay -o "lowerdir=/dev,upperdir=$dir/mnt/upper,workdir=$dir/mnt/work" /dev
  mount --move "$dir/mnt/pts" /dev/pts
  mount --move "$dir/mnt/shm" /dev/shm
  touch /dev/gpiomem
  mount --bind "$dir/gpiomem" /dev/gpiomem
  mount --bind "$dir/cpuinfo" /proc/cpuinfo
  exec "$@"
' pi "$@"
