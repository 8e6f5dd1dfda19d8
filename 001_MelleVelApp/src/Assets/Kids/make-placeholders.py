#!/usr/bin/env python3
"""Writes the blank, fully transparent placeholder PNGs the app loads until real art is drawn:
the mascot poses (128x128, the most Mascot asks for), the six confetti pieces (20x20, Confetti's
default piece size) and the sparkle (26x26, the largest the trail demo draws). Run from this folder."""
import os, struct, zlib

def png(path, size):
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    rows = b"".join(b"\0" + bytes(4 * size) for _ in range(size))
    header = struct.pack(">IIBBBBB", size, size, 8, 6, 0, 0, 0)  # 8-bit RGBA
    os.makedirs(os.path.dirname(path) or ".", exist_ok=True)
    with open(path, "wb") as f:
        f.write(b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", header) + chunk(b"IDAT", zlib.compress(rows, 9)) + chunk(b"IEND", b""))

for pose in ["happy-idle", "waving-hello", "pointing", "thinking-loading", "cheering", "oops-error", "sleeping-offline"]:
    png(f"Mascot/{pose}.png", 128)
for shape in ["gold-star", "pink-heart", "blue-circle", "green-square", "purple-diamond", "orange-triangle"]:
    png(f"Confetti/{shape}.png", 20)
png("sparkle.png", 26)
