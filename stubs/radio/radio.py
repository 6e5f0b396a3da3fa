#!/usr/bin/env python3
"""Stand-in for the radio, a device this machine lacks.

Announces itself each second with a discovery datagram to 127.0.0.1:4992, takes one client at a
time on 127.0.0.1:PORT, sends it the status lines of a scenario file and then those typed on its
standard input ("sleep N" pauses), prints every command it gets, answers each, and applies
"xmit 1|0" and "transmit set inhibit=1|0" to its own state.

    python3 stubs/radio/radio.py stubs/radio/scenario.txt [--port 4992] [--serial 0001-0002-0003]
"""
import argparse
import socket
import sys
import threading
import time

HANDLE = "4C1D9A3E"


def announce(args):
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    text = (f"model=SDR-STANDIN serial={args.serial} nickname={args.nickname} "
            f"callsign={args.callsign} ip=127.0.0.1 port={args.port}")
    while True:
        sock.sendto(text.encode(), ("127.0.0.1", 4992))
        time.sleep(1)


class Client:
    def __init__(self, conn):
        self.conn = conn
        self.lock = threading.Lock()
        self.open = True

    def line(self, text):
        with self.lock:
            try:
                self.conn.sendall((text + "\n").encode())
            except OSError:
                self.open = False

    def status(self, body):
        self.line(f"S{HANDLE}|{body}")

    def play(self, text):
        """One scenario line: a status body, "sleep N", or a comment."""
        text = text.strip()
        if not text or text.startswith("#"):
            return
        if text.startswith("sleep "):
            time.sleep(float(text.split()[1]))
        else:
            self.status(text)

    def commands(self):
        for raw in self.conn.makefile("r", encoding="utf-8", newline="\n"):
            raw = raw.strip()
            if not raw.startswith("C") or "|" not in raw:
                continue
            seq, command = raw[1:].split("|", 1)
            print(f"command: {command}", flush=True)
            self.line(f"R{seq}|0|")
            if command in ("xmit 1", "xmit 0"):
                self.status("interlock state=" + ("TRANSMITTING" if command == "xmit 1" else "READY"))
            elif command.startswith("transmit set inhibit="):
                self.status("transmit inhibit=" + command.rsplit("=", 1)[1])
        self.open = False
        print("client disconnected", flush=True)


def main():
    parser = argparse.ArgumentParser(description="radio stand-in")
    parser.add_argument("scenario")
    parser.add_argument("--port", type=int, default=4992)
    parser.add_argument("--serial", default="0001-0002-0003")
    parser.add_argument("--nickname", default="StandIn")
    parser.add_argument("--callsign", default="N0CALL")
    args = parser.parse_args()

    server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(("127.0.0.1", args.port))
    server.listen(1)
    threading.Thread(target=announce, args=(args,), daemon=True).start()
    print(f"radio {args.serial} listening on 127.0.0.1:{args.port}", flush=True)
    stdin_open = True
    while True:
        conn, peer = server.accept()
        print(f"client connected from {peer[0]}:{peer[1]}", flush=True)
        client = Client(conn)
        client.line("V1.4.0.0")
        client.line(f"H{HANDLE}")
        threading.Thread(target=client.commands, daemon=True).start()
        with open(args.scenario, encoding="utf-8") as scenario:
            for text in scenario:
                client.play(text)
        while client.open:
            text = sys.stdin.readline() if stdin_open else ""
            if text:
                client.play(text)
            else:
                stdin_open = False
                time.sleep(0.2)
        conn.close()


if __name__ == "__main__":
    main()
