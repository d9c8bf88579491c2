#!/usr/bin/env python3
"""Stand-in for the browser's part of native messaging: frames the message given as the argument
(a 4-byte length in native byte order, then UTF-8 JSON), runs the built sabnativehost.exe under
mono with it on stdin, and prints the reply it unframes.

    python3 stubs/browser.py '{"cmd":"hello","n":1}'
"""
import os, struct, subprocess, sys

exe = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "sabnativehost", "bin", "Debug", "net48", "sabnativehost.exe")
body = sys.argv[1].encode("utf-8")
out = subprocess.run(["mono", exe], input=struct.pack("=I", len(body)) + body, stdout=subprocess.PIPE, check=True).stdout
length = struct.unpack("=I", out[:4])[0]
print(out[4:4 + length].decode("utf-8"))
