#!/usr/bin/env python3
"""Stand-in for the GPIO block of a Raspberry Pi 3, a device this machine lacks.

The driver maps /dev/gpiomem, which pi.sh binds to a plain register file. This emulator maps the
same file and, every millisecond, takes the set and clear registers into an output latch and
writes the level registers: the latch on output pins, the levels driven from outside elsewhere.

    python3 stubs/gpio/gpioemu.py run          # started by pi.sh
    python3 stubs/gpio/gpioemu.py set 17 1     # drive input pin 17 high (0: low)
    python3 stubs/gpio/gpioemu.py show         # each pin's mode and level
"""
import mmap
import os
import struct
import sys
import time

REGISTERS = os.path.join(os.environ.get("GPIO_STANDIN", "/tmp/gpio-standin"), "gpiomem")
GPFSEL, GPSET, GPCLR, GPLEV = 0x00, 0x1C, 0x28, 0x34
DRIVEN = 0xF00  # spare words: the levels driven from outside, two banks


def word(mem, offset, bank=0):
    return struct.unpack_from("<I", mem, offset + 4 * bank)[0]


def put(mem, offset, value, bank=0):
    struct.pack_into("<I", mem, offset + 4 * bank, value & 0xFFFFFFFF)


def outputs(mem, bank):
    mask = 0
    for pin in range(32 * bank, min(32 * bank + 32, 54)):
        if (word(mem, GPFSEL + 4 * (pin // 10)) >> (3 * (pin % 10))) & 7 == 1:
            mask |= 1 << (pin % 32)
    return mask


def run(mem):
    latch = [0, 0]
    while True:
        for bank in (0, 1):
            latch[bank] |= word(mem, GPSET, bank)
            put(mem, GPSET, 0, bank)
            latch[bank] &= ~word(mem, GPCLR, bank)
            put(mem, GPCLR, 0, bank)
            out = outputs(mem, bank)
            put(mem, GPLEV, (latch[bank] & out) | (word(mem, DRIVEN, bank) & ~out), bank)
        time.sleep(0.001)


def main():
    with open(REGISTERS, "r+b") as f:
        mem = mmap.mmap(f.fileno(), 0)
        if sys.argv[1:2] == ["run"]:
            run(mem)
        elif sys.argv[1:2] == ["set"] and len(sys.argv) == 4:
            pin, level = int(sys.argv[2]), int(sys.argv[3])
            bank, bit = pin // 32, 1 << (pin % 32)
            driven = word(mem, DRIVEN, bank)
            put(mem, DRIVEN, driven | bit if level else driven & ~bit, bank)
        elif sys.argv[1:2] == ["show"]:
            for pin in range(28):
                bank, bit = pin // 32, pin % 32
                mode = "out" if outputs(mem, bank) >> bit & 1 else "in"
                print(f"{pin:2} {mode:3} {word(mem, GPLEV, bank) >> bit & 1}")
        else:
            sys.exit(__doc__)


if __name__ == "__main__":
    main()
