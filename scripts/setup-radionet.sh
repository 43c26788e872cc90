#!/bin/sh
# The radios' network 12/8 as a dead end on this machine, as root (idempotent): a veth pair with the
# route to 12/8 on one end. A packet to a radio address that no stand-in radio holds (on lo) dies
# there and its send succeeds, as over the air; nothing for 12/8 leaves the machine.
ip link show radionet0 >/dev/null 2>&1 || ip link add radionet0 type veth peer name radionet1 || exit 1
ip link set radionet0 up && ip link set radionet1 up || exit 1
ip route replace 12.0.0.0/8 dev radionet0
