#!/usr/bin/env python3
# Stand-in for the publisher's update folder (http://updates.example/Incubators/): makes sample
# plain firmware (an Intel HEX image for the IC1020FR, binary images for the DFU and network
# models, a zip of a screen folder for the BIx12-LCD) and encrypts each with FirmwareTool.exe and
# the pass phrase its class passes to Utilities.HashPascal. The plain files stay in <folder>/plain
# so a run can compare what a unit received with them.
# Usage: make_updates.py <FirmwareTool.exe> <folder>
import os, subprocess, sys, zipfile

tool, folder = sys.argv[1], sys.argv[2]
plain = os.path.join(folder, "plain")
os.makedirs(plain, exist_ok=True)


def write(name, data):
    with open(os.path.join(plain, name), "wb") as f:
        f.write(data)
    return os.path.join(plain, name)


def intel_hex(address, data):
    lines = []
    for i in range(0, len(data), 16):
        chunk = data[i:i + 16]
        rec = bytes([len(chunk), (address + i) >> 8 & 0xFF, (address + i) & 0xFF, 0]) + chunk
        lines.append(":" + rec.hex().upper() + "%02X" % (-sum(rec) & 0xFF))
    return ("\n".join(lines) + "\n:00000001FF\n").encode()


def publish(phrase, path, listname, name):
    subprocess.run(["mono", tool, phrase, path, folder, listname, name], check=True)


publish("FIRMWARE_KEY_PLACEHOLDER", write("IC1020FR.hex", intel_hex(0x800, os.urandom(0x1000))),
        "firmware.dat", "IC1020FR-R2.0.0.5.crypt")
for model in ("ic1020frlc", "minibio", "nanobio", "minipro"):
    publish("FIRMWARE_KEY_PLACEHOLDER", write(model + ".bin", os.urandom(0x3000)),
            "firmware%s.dat" % model, "%s-R2.1.0.3.crypt" % model.upper())
publish("FIRMWARE_PASSWORD", write("lcd.bin", os.urandom(0x5000)), "firmwarelcd.dat", "FRLCD-R1.0.0.16.crypt")
publish("<FIRMWARE_PASSPHRASE>", write("frt.bin", os.urandom(0x4000)), "firmwareFRT.dat", "FRT-R1.0.0.7.crypt")
with zipfile.ZipFile(os.path.join(plain, "screen.zip"), "w") as z:
    for name in ("SCRN_16.AF", "BACK.GCI", "BAR3.GCI"):
        z.writestr("SCRN_16/" + name, os.urandom(3000))
publish("FIRMWARE_PASSWORD", os.path.join(plain, "screen.zip"), "firmwarepantalla.dat", "SCRN16.crypt")
