#!/usr/bin/env python3
"""Printer stand-in, CPCA part: answers each datagram on udp 127.0.0.2:47545 (a printer's CPCA
port, which cannot be had here) with the stand-in's page counters, four big-endian 32-bit
numbers: total, black, colour and scans."""
import socket, struct

COUNTERS = struct.pack(">4I", 15230, 12011, 3219, 884)
sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
sock.bind(("127.0.0.2", 47545))
while True:
    query, peer = sock.recvfrom(2048)
    sock.sendto(COUNTERS, peer)
