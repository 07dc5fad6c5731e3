#!/usr/bin/env python3
"""Stand-in for the IC1020FR incubator (a device) on its serial line, run by socat on the far end of a
pseudo-terminal (bytes in on stdin, out on stdout):
  socat pty,raw,echo=0,link=/tmp/ttyFR0 EXEC:"python3 stubs/units/fr_unit.py --flash F --state S"
Terminal: echoes each byte, CR gives the prompt; EXITMODBUS, TIME:hh.mm.dd.MM.yy, pass:development,
serial:N, lot:N, FIRMWARE DOWNLOAD (answered "<B> IN PROGRESS" with --busy B). Then the Microchip
boot loader: STX/ETX/DLE frames with CRC16 (CCITT); read CRC 0x02, erase 0x03, write 0x04, run 0x08,
over 128 KiB of flash that unscrambles the even addresses it is written (XOR (a>>8)+(a&0xFF)).
Its flash (--flash, saved on run) and its lot, serial and clock (--state, JSON) are kept in files."""
import argparse, binascii, json, os, time

ap = argparse.ArgumentParser()
ap.add_argument("--flash", default="/tmp/fr_flash.bin")
ap.add_argument("--state", default="/tmp/fr_state.json")
ap.add_argument("--busy", choices=["IB", "PRO"])
a = ap.parse_args()
STX, ETX, DLE = 0x0F, 0x04, 0x05
state = {"lot": "", "serial": "", "clock": ""}
if os.path.exists(a.state):
    state.update(json.load(open(a.state)))
flash = bytearray(open(a.flash, "rb").read() if os.path.exists(a.flash) else b"\xff" * 0x20000)
developer, boot, line, frame, escape = False, False, "", None, False


def out(data):
    os.write(1, data.encode("latin-1") if isinstance(data, str) else data)


def save():
    json.dump(state, open(a.state, "w"))


def command(cmd):
    """Runs one terminal line; returns the reply lines, or None on entering the boot loader."""
    global developer
    key, _, arg = cmd.partition(":")
    if cmd == "":
        return []
    if key == "TIME":
        try:
            t = time.strptime(arg, "%H.%M.%d.%m.%y")
        except ValueError:
            return ["Invalid time"]
        state["clock"] = time.strftime("%Y-%m-%dT%H:%M", t)
        save()
        return [time.strftime("Clock setting: %d/%m/%y - %H:%M", t)]
    if key == "pass":
        developer = arg == "development"
        return ["Development mode" if developer else "Wrong password"]
    if key in ("serial", "lot") and arg:
        if not developer:
            return ["Access denied"]
        state[key] = arg
        save()
        return [key.capitalize() + ": " + arg]
    if cmd == "FIRMWARE DOWNLOAD":
        return [a.busy + " IN PROGRESS"] if a.busy else None
    return ["Unknown command"]


def send_frame(payload, fcs=True):
    if fcs:
        crc = binascii.crc_hqx(payload, 0)
        payload = payload + bytes([crc & 0xFF, crc >> 8])
    out(bytes([STX]) + b"".join(bytes([DLE, b]) if b in (STX, ETX, DLE) else bytes([b]) for b in payload) + bytes([ETX]))


def boot_command(f):
    """Runs one boot loader frame (its CRC already checked); True when it runs the application."""
    if f[0] == 0x08:
        open(a.flash, "wb").write(flash)
        return True
    if len(f) < 6:
        return False
    addr, n = f[1] | f[2] << 8 | f[3] << 16, f[5] | (f[6] << 8 if f[0] == 0x02 and len(f) > 6 else 0)
    if addr % 128 or addr + n * 128 > len(flash):
        return False
    if f[0] == 0x02:
        crc = [binascii.crc_hqx(bytes(flash[addr:addr + (j + 1) * 128]), 0) for j in range(n)]
        send_frame(b"".join(bytes([c & 0xFF, c >> 8]) for c in crc), fcs=False)
    elif f[0] == 0x03:
        flash[addr:addr + n * 128] = b"\xff" * (n * 128)
        send_frame(b"\x03")
    elif f[0] == 0x04 and len(f) >= 6 + n * 128:
        for i, v in enumerate(f[6:6 + n * 128]):
            p = addr + i
            flash[p] &= v ^ (((p >> 8) + p) & 0xFF) if p % 2 == 0 else v  # flash only clears bits
        send_frame(b"\x04")
    return False


while True:
    data = os.read(0, 4096)
    if not data:
        break
    for b in data:
        if boot:
            if escape:
                escape = False
                if frame is not None:
                    frame.append(b)
            elif b == DLE:
                escape = True
            elif b == STX:
                frame = bytearray()
            elif b == ETX and frame is not None:
                if len(frame) > 2 and binascii.crc_hqx(bytes(frame[:-2]), 0) == frame[-2] | frame[-1] << 8:
                    boot = not boot_command(frame[:-2])
                frame = None
            elif frame is not None:
                frame.append(b)
            continue
        out(bytes([b]))  # echo
        if b == 13:
            reply = command(line.strip())
            line = ""
            if reply is None:
                out("\nFIRMWARE UPDATE STARTED\r\n")
                boot, frame = True, None
            else:
                out("\n" + "".join(r + "\r\n" for r in reply) + "IC1020FR >")
        elif b != 10:
            line = (line + chr(b))[-64:]
            if line.endswith("EXITMODBUS"):
                line = ""
