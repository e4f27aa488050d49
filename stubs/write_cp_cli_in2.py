#!/usr/bin/env python3
"""Writes the server configuration cp_cli.in2 (or .in3) that ConfigFile.Load reads, from a JSON description.

Usage: write_cp_cli_in2.py CONFIG.json OUT_FILE

Strings are a 4-byte little-endian length and UTF-8 bytes; the whole file is XORed with the low byte of the C
library's rand() after srand(34128), the stream the engine reads it with under Mono (glibc).
"""
import ctypes, json, struct, sys

SERVER_FIELDS = ["receive", "send", "confirm", "ncts_receive", "ncts_send", "ncts_confirm", "ncts_delivery_send",
                 "ncts_delivery_confirm", "ncts_test_receive", "ncts_test_send", "ncts_test_confirm"]


def pack(text):
    data = str(text).encode("utf-8")
    return struct.pack("<i", len(data)) + data


def server(config, which):
    values = [config[which]["host"], config[which]["port"], config.get("secure", "0"), config["user"],
              config["password"], config.get("base64", "1")]
    values += [config["scripts"].get(name, "") for name in SERVER_FIELDS] + ["", "", ""]
    return b"".join(pack(v) for v in values)


def maps(entries):
    return struct.pack("<i", len(entries)) + b"".join(pack(a) + pack(b) + pack(c) for a, b, c in entries)


def build(config):
    data = b"".join(pack(v) for v in ["", "", "", "", "0", "0", "0", "", "", "", "0", "1", "1",
                                      config.get("ncts", "0")])
    data += server(config, "a") + server(config, "b") + server(config, "a") + server(config, "b")
    data += pack("0") + pack("") + pack(config.get("crl_path", ""))
    extensions = config.get("extensions", [])
    data += struct.pack("<i", len(extensions)) + b"".join(pack(e) for e in extensions)
    return data + maps(config.get("send_maps", [])) + maps(config.get("receive_maps", []))


if __name__ == "__main__":
    libc = ctypes.CDLL("libc.so.6")
    libc.srand(34128)
    plain = build(json.load(open(sys.argv[1])))
    with open(sys.argv[2], "wb") as f:
        f.write(bytes(b ^ (libc.rand() & 0xFF) for b in plain))
