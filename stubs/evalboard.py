# Stand-in for the pressure-sensor eval board, served on a pseudo-terminal.
# Usage: python3 stubs/evalboard.py PORT REPLIES
# REPLIES has one "COMMAND REPLY" a line. A command line found there is answered with the
# command, then its reply, each on a line; any other gets no answer, as a silent board.
import os
import sys
import tty

port, replies = sys.argv[1], sys.argv[2]
with open(replies) as f:
    table = dict(line.split(None, 1) for line in f if line.strip())
master, slave = os.openpty()
tty.setraw(slave)
if os.path.lexists(port):
    os.remove(port)
os.symlink(os.ttyname(slave), port)
buf = b""
while True:
    buf += os.read(master, 256)
    while b"\n" in buf:
        line, buf = buf.split(b"\n", 1)
        command = line.decode().strip()
        if command in table:
            os.write(master, (command + "\n" + table[command].strip() + "\n").encode())
