#!/usr/bin/env python3
"""Stand-in for a transceiver, no part of the program: opens a pseudo-terminal, prints the path to
give the program as its port, prints each frequency the program tunes it to as 'freq <Hz>', and
answers status queries as a rig would. Lines 'tx' and 'rx' on standard input key and unkey it; when
RIG_LINES is set, the file it names gets the CTS, DSR and CD bits (0x160) on tx and 0 on rx, for
stubs/modemlines.so to read.
Use: python3 stubs/rig.py cat|civ|kenwood"""
import os
import select
import sys
import tty

mode = sys.argv[1]
master, slave = os.openpty()
tty.setraw(slave)
print(os.ttyname(slave), flush=True)
tx = False


def key(on):
    global tx
    tx = on
    path = os.environ.get("RIG_LINES")
    if path:
        with open(path + ".new", "w") as lines:
            lines.write("0x160" if on else "0")
        os.replace(path + ".new", path)


def tuned(freq_hz):
    print("freq %d" % freq_hz, flush=True)


def cat(data):
    # 5-byte blocks, the command in the last byte.
    while len(data) >= 5:
        block, data = data[:5], data[5:]
        if block[4] == 0x01:
            tuned(int(block[:4].hex()) * 10)
        elif block[4] == 0xF7:
            os.write(master, bytes([0x80 if tx else 0x00]))
    return data


def civ(data):
    # Frames FE FE <to> E0 ... FD, echoed first as the bus does.
    while True:
        start = data.find(b"\xfe\xfe")
        end = data.find(b"\xfd", start + 2)
        if start < 0 or end < 0:
            return data
        frame, data = data[start:end + 1], data[end + 1:]
        os.write(master, frame)
        to, command = frame[2], frame[4:-1]
        if command[:1] == b"\x05":
            tuned(int(command[5:0:-1].hex()))
            os.write(master, bytes([0xFE, 0xFE, 0xE0, to, 0xFB, 0xFD]))
        elif command == b"\x1c\x00":
            os.write(master, bytes([0xFE, 0xFE, 0xE0, to, 0x1C, 0x00, 1 if tx else 0, 0xFD]))


def kenwood(data):
    # ASCII commands ending in ';'.
    global freq_hz
    while b";" in data:
        command, data = data.split(b";", 1)
        if command[:2] == b"FA" and len(command) == 13:
            freq_hz = int(command[2:])
            tuned(freq_hz)
        elif command == b"IF":
            # 38 bytes, the transmit flag at index 28.
            frame = "IF%011d0000+0000000000%s10000000;" % (freq_hz, "1" if tx else "0")
            os.write(master, frame.encode("ascii"))
    return data


handlers = {"cat": cat, "civ": civ, "kenwood": kenwood}
freq_hz = 0
key(False)
pending = b""
inputs = [master, sys.stdin]
try:
    while True:
        for source in select.select(inputs, [], [])[0]:
            if source is master:
                pending = handlers[mode](pending + os.read(master, 1024))
            else:
                line = sys.stdin.readline()
                if not line:
                    inputs.remove(sys.stdin)
                elif line.strip() in ("tx", "rx"):
                    key(line.strip() == "tx")
except KeyboardInterrupt:
    pass
