#!/usr/bin/env python3
"""Stand-in for the servo drive, which is a device and is not rebuilt here.

It opens a pseudo-terminal, links its name to LINK, and answers FCTerm3's binary frames (see
src/D5180Driver.cs) for one station, so that the program's driver runs without the drive.

usage: drive.py LINK STATION EEPROM [ALARM]
  LINK     the path the program opens as its serial port
  STATION  the station address it answers (0 to 31); frames for another station get no reply
  EEPROM   the file that E saves the registers to, one "page command value" line each; it is
           loaded at start, so a saved write survives a restart
  ALARM    the alarm bitmap that M reports until C clears it (default 0)
"""
import os
import struct
import sys
import tty

STEP = 10          # how far the command position moves with each M poll
TEMPERATURE = 35


def load(path):
    regs = {}
    if os.path.exists(path):
        with open(path) as f:
            for line in f:
                page, cmd, value = map(int, line.split())
                regs[(page, cmd)] = value
    return regs


def save(path, regs):
    with open(path, "w") as f:
        for (page, cmd), value in sorted(regs.items()):
            f.write("%d %d %d\n" % (page, cmd, value))


def main():
    link, station, eeprom = sys.argv[1], int(sys.argv[2]), sys.argv[3]
    alarm = int(sys.argv[4]) if len(sys.argv) > 4 else 0
    regs = load(eeprom)
    position = 0

    master, slave = os.openpty()
    tty.setraw(slave)  # the slave stays open here too, so the master never sees a hang-up
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)

    buf = b""
    while True:
        buf += os.read(master, 256)
        while buf:
            size = buf[0]
            if size < 4:               # shorter than len station op sum: not a frame start
                buf = buf[1:]
                continue
            if len(buf) < size:
                break
            frame, buf = buf[:size], buf[size:]
            if frame[1] != station or sum(frame[:-1]) & 0xFF != frame[-1]:
                continue
            op, args = frame[2], frame[3:-1]
            status, data = 0, b""
            if op == ord("R") and len(args) == 2:
                data = struct.pack("<I", regs.get((args[0], args[1]), 0) & 0xFFFFFFFF)
            elif op == ord("W") and len(args) - 2 in (1, 2, 4):
                regs[(args[0], args[1])] = int.from_bytes(args[2:], "little")
            elif op == ord("E") and not args:
                save(eeprom, regs)
            elif op == ord("M") and not args:
                position += STEP
                data = struct.pack("<iiHB", position, position - STEP, alarm, TEMPERATURE)
            elif op == ord("C") and not args:
                alarm = 0
            else:
                status = 1             # an op or argument count the drive does not take
            reply = bytes([5 + len(data), station, op, status]) + data
            os.write(master, reply + bytes([sum(reply) & 0xFF]))


if __name__ == "__main__":
    main()
