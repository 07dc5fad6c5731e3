"""Stand-in for a Texas-based incubator (a device: IC1020FRLC, ICminiBIO, ICNanoBIO or ICminiPRO):
its serial terminal on a pseudo-terminal whose slave is linked at LINK. It echoes what it is
sent and answers the commands IncubadoraTexas sends, from the state it keeps in STATE (JSON).
On FIRMWARE DOWNLOAD it leaves the terminal for its boot loader: it puts its flash file in
$LMDFU_DIR (default /tmp/lmdfu), where the lmdfu stand-in finds it, and stays silent until a
DFU reset hides that file again (".LINKNAME").
Usage: texas_unit.py MODEL LINK STATE [--oem NAME] [--busy IB|PRO]"""
import argparse, json, os, select, time, tty

ap = argparse.ArgumentParser()
ap.add_argument("model")
ap.add_argument("link")
ap.add_argument("state")
ap.add_argument("--oem", default="SELTATOR")
ap.add_argument("--busy", choices=["IB", "PRO"])
a = ap.parse_args()

state = {"serial": "0", "lot": "0", "clock": "", "t60": "60.0", "t37": "37.0", "led_calibrations": 0}
if os.path.exists(a.state):
    state.update(json.load(open(a.state)))
dfu_dir = os.environ.get("LMDFU_DIR", "/tmp/lmdfu")
name = os.path.basename(a.link)
flash, parked = os.path.join(dfu_dir, name), os.path.join(dfu_dir, "." + name)
developer = False


def save():
    with open(a.state, "w") as f:
        json.dump(state, f)


def report():
    return ["Temp verif 60: " + state["t60"], "Temp verif 37: " + state["t37"],
            "DATA %s %s %s %s" % (state["lot"], state["serial"], state["t60"], state["t37"])]


def answer(line):
    """The reply lines to one command line; None when the unit leaves the terminal."""
    global developer
    cmd, _, arg = line.partition(":")
    if line == "":
        return []
    if cmd == "TIME":
        try:
            t = time.strptime(arg, "%H.%M.%d.%m.%y")
        except ValueError:
            return ["Invalid time"]
        state["clock"] = time.strftime("%d/%m/%y - %H:%M", t)
        save()
        return ["Clock setting: " + state["clock"]]
    if cmd == "pass":
        developer = arg == "development"
        return ["Development mode" if developer else "Wrong password"]
    if cmd in ("serial", "lot") and arg:
        if not developer:
            return ["Access denied"]
        state[cmd] = arg
        save()
        return [cmd.capitalize() + ": " + arg]
    if line == "FIRMWARE DOWNLOAD":
        if a.busy:
            return [a.busy + " IN PROGRESS"]
        os.makedirs(dfu_dir, exist_ok=True)
        if os.path.exists(parked):
            os.rename(parked, flash)
        else:
            open(flash, "ab").close()
        return None
    if line == "verif report" or cmd == "verif":
        if cmd == "verif":
            try:
                temp = "%.1f" % float(arg)
            except ValueError:
                return ["Invalid temperature"]
            state["t60" if a.model == "ICminiPRO" else "t37"] = temp
            save()
        return report()
    if line == "led calib":
        state["led_calibrations"] += 1
        save()
        return ["LED CALIBRACION OK (%d)" % state["led_calibrations"]]
    if line == "status":
        return ["Model: " + a.model, "Serial: " + state["serial"], "Lot: " + state["lot"],
                "Clock: " + state["clock"], "OEM: " + a.oem]
    return ["Unknown command"]


master, slave = os.openpty()
tty.setraw(slave)
if os.path.lexists(a.link):
    os.remove(a.link)
os.symlink(os.ttyname(slave), a.link)
line = ""
while True:
    if not select.select([master], [], [], 0.5)[0]:
        continue
    data = os.read(master, 1024).decode("latin-1")
    if os.path.exists(flash):  # in the boot loader: the terminal is gone
        continue
    for ch in data:
        os.write(master, ch.encode("latin-1"))  # echo
        if ch == "\r":
            lines = answer(line)
            line = ""
            if lines is None:
                os.write(master, b"\nFIRMWARE UPDATE STARTED\n\r")
                break
            os.write(master, ("\n" + "".join(l + "\n\r" for l in lines) + a.model + " >").encode("latin-1"))
        elif ch != "\n":
            line += ch
