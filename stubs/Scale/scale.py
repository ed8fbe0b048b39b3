#!/usr/bin/env python3
"""Stand-in for the checkout scale (a Toledo TA2.0-style scale on a serial port).

Opens a pseudo-terminal pair with socat: FOLDER/port is the serial port the PDV opens (its "scale
port" setting), FOLDER/device is the scale's end, answered here. Each ENQ (0x05) the PDV sends is
answered with two weight frames, STX + weight in kg with 3 decimals + " kg" + CRLF: equal when the
weight is stable, different while it swings, signed when negative; overload is STX SSSSS ETX. What
lies on the plate is read from FOLDER/weight at each request: kilograms ("1.250"), or "unstable",
"overload"; no file is an empty plate.

    python3 stubs/Scale/scale.py [FOLDER]   (default: $PDV_SCALE_DIR or /tmp/pdv-scale)
"""
import os
import signal
import subprocess
import sys
import time

folder = sys.argv[1] if len(sys.argv) > 1 else os.environ.get("PDV_SCALE_DIR", "/tmp/pdv-scale")
os.makedirs(folder, exist_ok=True)
port, device, weight_file = (os.path.join(folder, name) for name in ("port", "device", "weight"))
for link in (port, device):
    if os.path.lexists(link):
        os.remove(link)
socat = subprocess.Popen(["socat", f"pty,raw,echo=0,link={port}", f"pty,raw,echo=0,link={device}"])
while not (os.path.exists(port) and os.path.exists(device)):
    if socat.poll() is not None:
        sys.exit("socat não abriu o par de pseudo-terminais")
    time.sleep(0.05)


def frames():
    try:
        with open(weight_file) as f:
            plate = f.read().strip().lower()
    except FileNotFoundError:
        plate = "0"
    if plate == "unstable":
        weights = (1.000, 1.015)
    else:
        kg = 1000.0 if plate == "overload" else float(plate.replace(",", "."))
        if abs(kg) >= 1000:
            return b"\x02SSSSS\x03"
        weights = (kg, kg)
    return b"".join(b"\x02" + f"{w:7.3f} kg\r\n".encode() for w in weights)


signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))  # so that socat is ended with it
fd = os.open(device, os.O_RDWR | os.O_NOCTTY)
try:
    while socat.poll() is None:
        for byte in os.read(fd, 64):
            if byte == 0x05:
                os.write(fd, frames())
finally:
    socat.terminate()
