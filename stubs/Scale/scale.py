#!/usr/bin/env python3
"""Stand-in for the checkout scale (Toledo protocol on a serial port).

Opens a pseudo-terminal pair with socat: FOLDER/port is the serial port the PDV opens (its "scale
port" setting), FOLDER/device is the scale's end, answered here. Each ENQ (0x05) the PDV sends is
answered as a Toledo scale does: STX + the weight in grams on 5 digits + ETX when stable, or IIIII
(unstable), NNNNN (negative), SSSSS (overload). What lies on the plate is read from FOLDER/weight at
each request: kilograms ("1.250"), or "unstable", "negative", "overload"; no file is an empty plate.

    python3 stubs/Scale/scale.py [FOLDER]   (default: $PDV_SCALE_DIR or /tmp/pdv-scale)
"""
import os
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


def frame():
    try:
        with open(weight_file) as f:
            plate = f.read().strip().lower()
    except FileNotFoundError:
        plate = "0"
    body = {"unstable": "IIIII", "negative": "NNNNN", "overload": "SSSSS"}.get(plate)
    if body is None:
        grams = round(float(plate.replace(",", ".")) * 1000)
        body = "NNNNN" if grams < 0 else "SSSSS" if grams > 99999 else f"{grams:05d}"
    return b"\x02" + body.encode() + b"\x03"


fd = os.open(device, os.O_RDWR | os.O_NOCTTY)
try:
    while socat.poll() is None:
        for byte in os.read(fd, 64):
            if byte == 0x05:
                os.write(fd, frame())
finally:
    socat.terminate()
