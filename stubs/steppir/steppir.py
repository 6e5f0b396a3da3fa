#!/usr/bin/env python3
"""Stand-in for a SteppIR antenna controller, a device this machine lacks, on a pseudo-terminal.

Prints the pty's path (give it to the service as the port of SteppIRComPort), prints each frame it
gets, applies the commands to its state and answers "?A" CR with an 11-byte status frame:
    0x40 0x41 0x00 <freq/10, 3 bytes> <motor flags> <direction | autotrack 0x04> <version, 2 bytes> CR
Commands (11 bytes, CR last): byte 7 the direction, byte 8 the command: '1' frequency and direction,
'R' autotrack on, 'U' autotrack off, 'S' home, 'V' calibrate ('S' and 'V' run the motors for 2 s).
Lines on its standard input: "status" sends the status frame unasked; "flags N" sets the motor
flags and sends it.

    python3 stubs/steppir/steppir.py
"""
import os
import sys
import threading
import time
import tty

state = {"freq": 14000000, "dir": 0, "autotrack": False, "flags": 0}
lock = threading.Lock()


def status_frame():
    with lock:
        f = state["freq"] // 10
        stat = state["dir"] | (0x04 if state["autotrack"] else 0)
        return bytes([0x40, 0x41, 0, (f >> 16) & 0xFF, (f >> 8) & 0xFF, f & 0xFF,
                      state["flags"] & 0xFF, stat, ord("2"), ord("5"), 0x0D])


def send_status(master):
    os.write(master, status_frame())
    print("sent status: " + str(state), flush=True)


def motors(master, seconds):
    with lock:
        state["flags"] |= 0x01
    send_status(master)
    time.sleep(seconds)
    with lock:
        state["flags"] &= ~0x01
    send_status(master)


def apply(master, frame):
    print("frame: " + frame.hex(" "), flush=True)
    cmd = chr(frame[8])
    with lock:
        if cmd == "1":
            state["freq"] = ((frame[3] << 16) + (frame[4] << 8) + frame[5]) * 10 or state["freq"]
            state["dir"] = frame[7] & 0xE0
        elif cmd == "R":
            state["autotrack"] = True
        elif cmd == "U":
            state["autotrack"] = False
    if cmd in "SV":
        threading.Thread(target=motors, args=(master, 2), daemon=True).start()


def serve(master):
    buffer = b""
    while True:
        try:
            data = os.read(master, 256)
        except OSError:  # no side open yet, or it closed
            time.sleep(0.2)
            continue
        buffer += data
        while True:
            if buffer.startswith(b"?A\r"):
                buffer = buffer[3:]
                print("status request", flush=True)
                send_status(master)
            elif len(buffer) >= 11 and buffer[:2] == b"\x40\x41":
                apply(master, buffer[:11])
                buffer = buffer[11:]
            elif buffer and not b"?A\r".startswith(buffer[:3]) and buffer[:2] != b"\x40\x41"[:len(buffer[:2])]:
                buffer = buffer[1:]  # out of step: drop a byte
            else:
                break


def main():
    master, slave = os.openpty()
    tty.setraw(slave)
    print(os.ttyname(slave), flush=True)
    threading.Thread(target=serve, args=(master,), daemon=True).start()
    for line in sys.stdin:
        words = line.split()
        if words[:1] == ["flags"] and len(words) == 2:
            with lock:
                state["flags"] = int(words[1], 0)
        if words[:1] in (["status"], ["flags"]):
            send_status(master)
    while True:
        time.sleep(3600)


if __name__ == "__main__":
    main()
