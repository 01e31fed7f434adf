"""Stand-in for the device on the serial line: run on the far end of a pty (socat's EXEC).

It answers the version request (0xF0, 4, 0, 0x40, 0, 0, 0) with a reply frame: 0xF0, then 14
bytes, byte 2 'A', byte 3 0, then the version major, minor, revision and hardware code given on
the command line, two bytes each, low first. It takes the 0xF1 acknowledgement silently and sends
every other byte straight back, as a loopback plug would.
usage: device.py MAJOR MINOR REVISION HARDWARE
"""
import os
import sys

REQUEST = bytes([4, 0, 0x40, 0, 0, 0])
fields = [int(a) for a in sys.argv[1:5]]
reply = bytes([0xF0, 0, 0, ord('A'), 0, 0, 0]) + b''.join(f.to_bytes(2, 'little') for f in fields)

def read(n):
    data = b''
    while len(data) < n:
        chunk = os.read(0, n - len(data))
        if not chunk:
            sys.exit(0)
        data += chunk
    return data

while True:
    b = read(1)
    if b == b'\xf0':
        rest = read(len(REQUEST))
        os.write(1, reply if rest == REQUEST else b + rest)
    elif b != b'\xf1':
        os.write(1, b)
