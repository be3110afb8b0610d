# Stand-in for the server's part: prints a one-line connection ticket for ORIGIN, checked
# against the built helper EXE.  Usage: python3 stubs/ticket.py ORIGIN EXE
import hashlib
import json
import secrets
import sys

origin, exe = sys.argv[1], sys.argv[2]
with open(exe, "rb") as f:
    version = hashlib.sha256(f.read()).hexdigest()
print(json.dumps({"origin": origin, "protocol": "1", "proof": "temp-" + secrets.token_hex(16),
                  "token": secrets.token_hex(32), "version": version, "session": secrets.token_hex(8)}))
