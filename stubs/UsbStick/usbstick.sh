#!/bin/sh
# Stand-in for the USB flash drive of the operator screens (import content, planogram export,
# offline content): an ext4 image labelled VENTURE, made from a folder and attached to a loop
# device. The loop node is shown under the stick's usual name (default /dev/sda1), so
# `fdisk -l | grep /dev/sda1` finds it, `blkid | grep VENTURE` lists it and `mount /dev/sda1`
# mounts it. Needs root, a kernel with loop devices, e2fsprogs, fdisk, util-linux and sudo.
#
#   usbstick.sh insert <folder> [sda1|sdb1|sdc1]   make the stick from <folder> and plug it in
#   usbstick.sh remove                             unmount and unplug it (the image stays)
#   usbstick.sh list                               show the files on the stick
set -e
IMG=${USBSTICK_IMG:-/tmp/venture-usbstick.img}
STATE=$IMG.dev

remove() {
    [ -f "$STATE" ] || return 0
    read -r LOOP NAME < "$STATE"
    for m in $(grep -e "^/dev/$NAME " -e "^$LOOP " /proc/mounts | cut -d' ' -f2); do umount "$m"; done
    losetup -d "/dev/$NAME" 2>/dev/null || true
    rm -f "/dev/$NAME" "$LOOP"
    mknod "$LOOP" b 7 "${LOOP#/dev/loop}"
    chmod 600 "$LOOP"
    rm -f "$STATE"
}

case "$1" in
insert)
    [ -d "$2" ] || { echo "usage: $0 insert <folder> [sda1|sdb1|sdc1]" >&2; exit 2; }
    NAME=${3:-sda1}
    if [ -e "/dev/$NAME" ] && ! grep -qs " $NAME\$" "$STATE"; then
        echo "/dev/$NAME exists and is not the stick: pick sdb1 or sdc1" >&2; exit 1
    fi
    remove
    SIZE=$(( $(du -sm "$2" | cut -f1) * 2 + 32 ))
    rm -f "$IMG"
    mkfs.ext4 -q -F -L VENTURE -d "$2" "$IMG" "${SIZE}M"
    LOOP=$(losetup -f --show "$IMG")
    MINOR=$(stat -L -c %T "$LOOP")
    # fdisk -l names each disk by the real path of /dev/<kernel name>: a link there renames it.
    rm -f "/dev/$NAME"
    mknod "/dev/$NAME" b 7 "$((0x$MINOR))"
    rm "$LOOP"
    ln -s "/dev/$NAME" "$LOOP"
    echo "$LOOP $NAME" > "$STATE"
    echo "VENTURE stick $IMG on /dev/$NAME ($LOOP)"
    ;;
remove)
    remove
    ;;
list)
    debugfs -R "ls -l /" "$IMG" 2>/dev/null
    ;;
*)
    echo "usage: $0 insert <folder> [sda1|sdb1|sdc1] | remove | list" >&2
    exit 2
    ;;
esac
