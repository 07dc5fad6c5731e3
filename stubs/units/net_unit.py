#!/usr/bin/env python3
# Stand-in for the network incubators BIx12-LCD (IC1020FRLCD) and IC1020FRT (devices), one program
# for both models, bound to its own 127.0.0.x address:
#   TCP 23     its terminal (prompt, status, clock, lot/serial/MAC, verification, LED calibration,
#              LCD DOWNLOAD, firmware download);
#   TCP 26     (IC1020FRLCD only) the screen's file commands, on a real folder (--screen); with
#              --slow-names a file find answers its name in two parts, half a second apart;
#   UDP 68/13633  after "firmware download", its bootloader: BOOTREQUEST (MAC, model name holding
#              "1020") to the updater that sent the command, port 67; on the broadcast reply, a TFTP
#              RRQ from port 13633 to the server's port 69, each DATA block ACKed, the image saved
#              to --image (with --lose-ack N, the ACK of block N is lost once);
#   TCP 49152  /description.xml, whose serialNumber is "<model> <lot>-<serial>".
# Usage: net_unit.py IP MODEL MAC [--lot 0012] [--serial 005] [--fw 1.0.15] [--screen DIR]
#        [--image FILE] [--busy "IB IN PROGRESS"] [--lose-ack N] [--slow-names]
import argparse, datetime, fnmatch, http.server, os, socket, struct, threading, time

PASSWORDS = {"IC1020FRLCD": "DEVICE_PASSWORD", "IC1020FRT": "development"}
FIXED = {b"\xfe\x3b": 2, b"\xfe\x3c": 2, b"\xff\x82": 2, b"\x00\x25": 2, b"\xff\x42": 4, b"\xfe\x51": 4,
         b"\xfe\x41": 4, b"\x00\x0e": 4, b"\x00\x0c": 6, b"\xff\xf0": 6, b"\xfe\x4f": 8}


def w(v):
    return struct.pack(">H", v & 0xFFFF)


def log(*a):
    print(*a, flush=True)


def listen(ip, port, kind=socket.SOCK_STREAM):
    s = socket.socket(socket.AF_INET, kind)
    s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    s.bind((ip, port))
    if kind == socket.SOCK_STREAM:
        s.listen(5)
    return s


class Unit:
    def __init__(self, a):
        self.a, self.model, self.prompt = a, a.model, a.model + " >"
        self.mac = bytes.fromhex(a.mac)
        self.lot, self.serial, self.fw = a.lot, a.serial, a.fw
        self.new_mac = None                      # set by MAC:, used from the next power-up
        self.clock = datetime.timedelta()        # offset of the unit's clock from this machine's
        self.zone = 0
        self.blocks = [60.4, 36.8]               # raw readings of the 60 and 37 degree blocks
        self.verified = None                     # (t60, t37) of the last verification
        self.handles, self.next_handle = {}, 1

    # ---- terminal, TCP 23 ----
    def terminal(self, c, peer):
        c.setsockopt(socket.IPPROTO_TCP, socket.TCP_NODELAY, 1)
        session, buf = {"pass": False, "mac": None}, b""
        while True:
            d = c.recv(1024)
            if not d:
                return
            buf = (buf + d).replace(b"\r\n", b"\r").replace(b"\n", b"\r")
            while b"\r" in buf:
                line, buf = buf.split(b"\r", 1)
                line = line.decode("latin-1").strip()
                if not line:
                    c.sendall(("\n" + self.prompt).encode())
                    continue
                log("telnet:", line)
                c.sendall((line + "\n").encode())       # echo, then the answer as a second reply
                time.sleep(0.1)
                try:
                    if not self.command(c, line, session, peer[0]):
                        return
                except ValueError:
                    c.sendall(("Invalid parameter\n" + self.prompt).encode())

    def command(self, c, line, session, peer):
        cmd, _, arg = line.partition(":")
        cmd, arg, low = cmd.strip().lower(), arg.strip(), line.lower()
        if low == "status":
            now = datetime.datetime.now() + self.clock
            out = "Model: %s\nLot: %s Serial: %s\nMAC: %s\nFW:%s\nClock: %s zone %+d min" % (self.model, self.lot,
                self.serial, self.mac.hex().upper(), self.fw, now.strftime("%d/%m/%y %H:%M"), self.zone)
        elif cmd == "timezone":
            self.zone = int(arg)
            h, m = int(self.zone / 60), abs(self.zone) % 60
            out = "Time zone: %s%d:%d" % ("0" if 0 <= h < 10 else "", h, m)
        elif cmd == "time":
            hh, mi, dd, mo, yy = (int(x) for x in arg.split("."))
            t = datetime.datetime(2000 + yy, mo, dd, hh, mi)
            self.clock = t - datetime.datetime.now()
            out = t.strftime("Clock setting: %d/%m/%Y - %H:%M")
        elif cmd == "pass":
            session["pass"] = arg == PASSWORDS[self.model]
            out = "PASS OK" if session["pass"] else "PASS ERROR"
        elif cmd in ("serial", "lot", "mac") or low.startswith("verif"):
            out = self.factory(cmd, arg, low, session) if session["pass"] else "Password required"
        elif low == "led calib":
            c.sendall(b"Calibrando LEDs...\n")
            time.sleep(3)                            # the LEDs are measured for a while
            out = self.led_calib()
        elif low == "lcd download":
            out = self.a.busy or "LCD DOWNLOAD STARTED"
        elif low == "firmware download":
            c.sendall((self.a.busy or "FIRMWARE UPDATE STARTED\n").encode())
            if self.a.busy:
                return True
            c.close()                                # restarts into its bootloader
            threading.Thread(target=self.bootloader, args=(peer,), daemon=True).start()
            return False
        else:
            out = "Unknown command"
        c.sendall((out + "\n" + self.prompt).encode())
        return True

    def factory(self, cmd, arg, low, session):
        if cmd == "serial":
            self.serial = arg
            return "Serial Number: " + arg
        if cmd == "lot":
            self.lot = arg
            return "Lot Number: " + arg
        if cmd == "mac":
            hexmac = arg.replace("-", "").replace(":", "")
            if len(hexmac) != 12:
                return "Invalid MAC Address"
            if self.new_mac:
                return "MAC Address already configured"
            if session["mac"] != hexmac.upper():
                session["mac"] = hexmac.upper()
                return "Please Confirm the MAC Address"
            self.new_mac = bytes.fromhex(hexmac)
            return "New MAC Address: " + arg
        if low != "verif report":                    # verif:<reference reading of the 37 block>
            offset = float(arg) - self.blocks[1]
            self.verified = (self.blocks[0] + offset, float(arg))
        t60, t37 = self.verified or self.blocks
        return "VERIFICACION\nBloque 60: %.1f\nBloque 37: %.1f\nDATA %s %s %.1f %.1f" % (
            t60, t37, self.lot, self.serial, t60, t37)

    def led_calib(self):
        raw = [int(x, 16) * 4 + 500 for x in self.mac.hex()[-3:]]   # this unit's LED readings
        return "CALIBRACION LED OK\n" + "\n".join("LED%d: %d -> 1000 ganancia %.3f" % (i + 1, r, 1000 / r)
                                                  for i, r in enumerate(raw))

    # ---- bootloader: BOOTP and TFTP client ----
    def bootloader(self, server):
        log("bootloader: BOOTREQUEST to", server)
        xid = os.urandom(4)
        req = struct.pack("!BBBB4sHH16s16s64s128s64s", 1, 1, 6, 0, xid, 0, 0, bytes(16),
                          self.mac + bytes(10), self.model.encode(), b"", b"")
        rx = listen("255.255.255.255", 68, socket.SOCK_DGRAM)   # the reply is broadcast
        tx = listen(self.a.ip, 68, socket.SOCK_DGRAM)
        tftp = listen(self.a.ip, 13633, socket.SOCK_DGRAM)
        rx.settimeout(1)
        end = time.time() + 150
        while time.time() < end:
            tx.sendto(req, (server, 67))
            try:
                r = rx.recv(1024)
            except socket.timeout:
                continue
            if r[0] == 2 and r[4:8] == xid and r[28:34] == self.mac:
                siaddr, name = socket.inet_ntoa(r[20:24]), r[108:236].split(b"\0")[0]
                log("bootloader: BOOTREPLY, server", siaddr, "file", name.decode())
                if self.tftp(tftp, siaddr, name):
                    break
        for s in (rx, tx, tftp):
            s.close()

    def tftp(self, s, server, name):
        s.settimeout(5)
        s.sendto(b"\0\1" + name + b"\0octet\0", (server, 69))
        data, block, last = b"", 1, False
        while not last:
            try:
                p, peer = s.recvfrom(1024)
            except socket.timeout:
                log("bootloader: TFTP timeout at block", block)
                return False
            if p[:2] != b"\0\3":
                continue
            if struct.unpack("!H", p[2:4])[0] == block:
                data, block, last = data + p[4:], block + 1, len(p) < 516
                if last:                             # a short block ends the image
                    with open(self.a.image, "wb") as f:
                        f.write(data)
                    log("bootloader: image of", len(data), "bytes saved to", self.a.image)
            if struct.unpack("!H", p[2:4])[0] == self.a.lose_ack:
                self.a.lose_ack = 0
                continue
            s.sendto(b"\0\4" + p[2:4], peer)
        return True

    # ---- screen files, TCP 26 ----
    def path(self, name):
        name = os.path.basename(name)
        for f in os.listdir(self.a.screen):
            if f.lower() == name.lower():
                return os.path.join(self.a.screen, f)
        return os.path.join(self.a.screen, name)

    def matches(self, pattern):
        return sorted(f for f in os.listdir(self.a.screen) if fnmatch.fnmatch(f.lower(), pattern.lower()))

    def screen(self, c, peer):
        found, buf = [], b""
        while True:
            n = self.length(buf)
            while n is None:
                d = c.recv(4096)
                if not d:
                    return
                buf += d
                n = self.length(buf)
            reply = self.file_command(buf[:n], found)
            if self.a.slow_names and buf[:2] in (b"\x00\x24", b"\x00\x25") and len(reply) > 5:
                c.sendall(reply[:5])
                time.sleep(0.5)
                reply = reply[5:]
            c.sendall(reply)
            buf = buf[n:]

    @staticmethod
    def length(b):
        if len(b) < 2:
            return None
        op = b[:2]
        if op in FIXED:
            n = FIXED[op]
        elif op == b"\x00\x10":
            n = 6 + (b[2] << 8 | b[3]) if len(b) >= 4 else None
        elif op[0] == 0:                             # name or text ended by NUL (open: then a mode)
            z = b.find(b"\0", 2)
            n = None if z < 0 else z + 1 + (op == b"\x00\x0a")
        else:
            n = len(b)
        return n if n is not None and len(b) >= n else None

    def file_command(self, b, found):
        op, ack = b[:2], b"\x06"
        text = b[2:b.find(b"\0", 2)].decode("latin-1") if op[0] == 0 and b"\0" in b[2:] else ""
        h = b[2] << 8 | b[3] if len(b) >= 4 else 0
        if op == b"\xfe\x3c":                        # mount
            return ack + w(1)
        if op == b"\x00\x18":                        # print on the screen
            log("screen:", text.strip())
            return ack + w(len(text))
        if op == b"\x00\x01":                        # count
            return ack + w(len(self.matches(text)))
        if op in (b"\x00\x24", b"\x00\x25"):         # find first / find next
            if op == b"\x00\x24":
                found[:] = self.matches(text)
            name = found.pop(0).encode() if found else b""
            return ack + w(len(name)) + name
        if op == b"\x00\x05":                        # exists
            return ack + w(os.path.exists(self.path(text)))
        if op == b"\x00\x03":                        # erase
            p = self.path(text)
            ok = os.path.exists(p)
            if ok:
                os.remove(p)
            return ack + w(ok)
        if op == b"\x00\x0a":                        # open: r, w (truncate) or a (at the end)
            p, mode = self.path(text), chr(b[-1])
            if mode == "r" and not os.path.exists(p):
                return ack + w(0)
            if mode == "w" or not os.path.exists(p):
                open(p, "wb").close()
            handle, self.next_handle = self.next_handle, self.next_handle % 0xFFFF + 1
            self.handles[handle] = [p, 0 if mode == "r" else os.path.getsize(p)]
            return ack + w(handle)
        if op == b"\x00\x10":                        # write n bytes at the position
            n, h = b[2] << 8 | b[3], b[-2] << 8 | b[-1]
            if h not in self.handles:
                return ack + w(0)
            f = self.handles[h]
            with open(f[0], "r+b") as fh:
                fh.seek(f[1])
                fh.write(b[4:4 + n])
            f[1] += n
            return ack + w(n)
        if op == b"\x00\x0c":                        # read n bytes from the position
            n, h = b[2] << 8 | b[3], b[4] << 8 | b[5]
            if h not in self.handles:
                return ack + w(0)
            f = self.handles[h]
            with open(f[0], "rb") as fh:
                fh.seek(f[1])
                data = fh.read(n)
            f[1] += len(data)
            return ack + w(len(data)) + data
        if op in (b"\xfe\x4f", b"\xfe\x41", b"\x00\x0e", b"\xfe\x51"):   # seek, rewind, size, close
            f = self.handles.get(h)
            if f is None:
                return ack + w(0)
            if op == b"\x00\x0e":
                return ack + w(1) + struct.pack(">I", os.path.getsize(f[0]))
            if op == b"\xfe\x51":
                del self.handles[h]
            else:
                f[1] = struct.unpack(">I", b[4:8])[0] if op == b"\xfe\x4f" else 0
            return ack + w(1)
        return ack                                   # unmount, flush, unprotect, speed

    # ---- description.xml, HTTP 49152 ----
    def http(self):
        unit = self

        class Handler(http.server.BaseHTTPRequestHandler):
            def do_GET(self):
                if self.path != "/description.xml":
                    return self.send_error(404)
                body = ('<?xml version="1.0"?>\n<root xmlns="urn:schemas-upnp-org:device-1-0"><device>'
                        "<friendlyName>%s</friendlyName><modelName>%s</modelName>"
                        "<serialNumber>%s %s-%s</serialNumber></device></root>\n" % (
                            unit.model, unit.model, unit.model, unit.lot, unit.serial)).encode()
                self.send_response(200)
                self.send_header("Content-Type", "text/xml")
                self.send_header("Content-Length", str(len(body)))
                self.end_headers()
                self.wfile.write(body)

            def log_message(self, *a):
                pass

        http.server.ThreadingHTTPServer((self.a.ip, 49152), Handler).serve_forever()


def serve(s, handler):
    def run(c, peer):
        try:
            handler(c, peer)
        except OSError:
            pass
        finally:
            c.close()
    while True:
        threading.Thread(target=run, args=s.accept(), daemon=True).start()


def main():
    p = argparse.ArgumentParser()
    p.add_argument("ip")
    p.add_argument("model", choices=sorted(PASSWORDS))
    p.add_argument("mac")
    p.add_argument("--lot", default="0012")
    p.add_argument("--serial", default="005")
    p.add_argument("--fw", default="1.0.15")
    p.add_argument("--screen", default="screen")
    p.add_argument("--image", default="firmware.bin")
    p.add_argument("--busy", default="")
    p.add_argument("--lose-ack", type=int, default=0)
    p.add_argument("--slow-names", action="store_true")
    a = p.parse_args()
    unit = Unit(a)
    servers = [(listen(a.ip, 23), unit.terminal)]
    if a.model == "IC1020FRLCD":
        os.makedirs(a.screen, exist_ok=True)
        servers.append((listen(a.ip, 26), unit.screen))
    for s, handler in servers:
        threading.Thread(target=serve, args=(s, handler), daemon=True).start()
    log(a.model, "on", a.ip, "MAC", a.mac)
    unit.http()


if __name__ == "__main__":
    main()
