#!/usr/bin/env python3
# Stand-in for the IncubatorFinder Windows service, which finds the attached incubators.
# Listens on 127.0.0.1:13013 and answers each "Refresh" with the units listed in the unit file
# ($INCUBATOR_UNITS, default /tmp/incubators.txt), read afresh each time, one
# "name<TAB>connection<TAB>location" per line, or "NONE" when there is none.
import os
import socket

UNITS = os.environ.get("INCUBATOR_UNITS", "/tmp/incubators.txt")


def units():
    try:
        with open(UNITS) as f:
            return [l.rstrip("\r\n") for l in f if l.count("\t") == 2]
    except OSError:
        return []


def main():
    server = socket.socket()
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(("127.0.0.1", 13013))
    server.listen(5)
    while True:
        client, _ = server.accept()
        with client:
            if client.recv(256).startswith(b"Refresh"):
                found = units()
                client.sendall(("".join(u + "\n" for u in found) if found else "NONE").encode("ascii"))


if __name__ == "__main__":
    main()
