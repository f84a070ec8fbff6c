#!/usr/bin/env python3
"""Stand-in for an ELM327 adapter on a serial port, so that Elm327BusInterface can run without one.

It reaches no vehicle: it opens a pseudo-terminal, prints its path (the device handle), answers
each AT command with OK and the '>' prompt, and sends each frame command that Elm327BusInterface
writes ("S", 3 hex digits of id, one length digit, hex data) back as a received line: the id, the
length as two hex digits, then the data bytes, separated by spaces until ATS0 turns spaces off.
"""
import os
import tty

spaces = True


def reply(command):
    global spaces
    if command.upper().startswith("AT"):
        if command.upper() in ("ATZ", "ATS0", "ATS1"):
            spaces = command.upper() != "ATS0"
        return "OK"
    if command.startswith("S") and len(command) >= 5:
        frame_id, length, data = command[1:4], int(command[4], 16), command[5:]
        data_bytes = [data[i:i + 2] for i in range(0, len(data), 2)]
        return (" " if spaces else "").join([frame_id, f"{length:02X}"] + data_bytes)
    return "?"


def main():
    master, slave = os.openpty()
    tty.setraw(slave)
    # The slave stays open here too, so that reads go on when a client closes the port.
    print(os.ttyname(slave), flush=True)
    pending = b""
    while True:
        pending += os.read(master, 1024)
        *commands, pending = pending.split(b"\r")
        for raw in commands:
            command = raw.decode("ascii", "replace").strip()
            if not command:
                continue
            print(command, flush=True)
            os.write(master, (reply(command) + "\r\r>").encode("ascii"))


if __name__ == "__main__":
    main()
