#!/usr/bin/env python3
"""Stand-in for the GSM modem on the serial port: a pseudo-terminal peer.

Usage: gsm_modem.py PORT_LINK OUTBOX
Links the pseudo-terminal's slave at PORT_LINK (what config's PortName names) and keeps it open,
so the agent can open and close the port for each message. Answers each AT command line with OK
and AT+CMGS with "> "; for each message (the text up to Ctrl+Z, the NUL after it dropped) it
appends one line to OUTBOX: the number from AT+CMGS, a tab, and the text. Runs until killed.
"""
import os
import pty
import sys
import tty

link, outbox = sys.argv[1], sys.argv[2]
master, slave = pty.openpty()
tty.setraw(slave)
if os.path.lexists(link):
    os.remove(link)
os.symlink(os.ttyname(slave), link)

number, text, line = None, b"", b""
while True:
    for byte in os.read(master, 1024):
        char = bytes([byte])
        if number is not None:
            if byte == 26:
                with open(outbox, "a", encoding="utf-8") as out:
                    out.write(number + "\t" + text.decode("utf-8", "replace") + "\n")
                os.write(master, b"\r\n+CMGS: 1\r\n\r\nOK\r\n")
                number, text = None, b""
            elif text or char not in b"\r\n":
                text += char
        elif char in b"\r\n":
            command = line.decode("ascii", "replace").strip()
            line = b""
            if command.upper().startswith("AT+CMGS="):
                number = command.split("=", 1)[1].strip('"')
                os.write(master, b"\r\n> ")
            elif command.upper().startswith("AT"):
                os.write(master, b"\r\nOK\r\n")
        elif byte != 0:
            line += char
