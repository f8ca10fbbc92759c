#!/usr/bin/env python3
"""Stand-in for a game server's query port (the one PeekerService asks for the online count).

Not a game server: it answers the information query on UDP 127.0.0.1 — "SAMP", the server's
IPv4 address (4 bytes), its port (2 bytes, little-endian) and "i" — with that 11-byte header
echoed, a password flag (1 byte), the player count and the player limit (2 bytes each,
little-endian). Other datagrams are ignored.
"""
import argparse
import socket
import struct


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=7777)
    parser.add_argument("--players", type=int, default=42)
    parser.add_argument("--max-players", type=int, default=1000)
    parser.add_argument("--password", action="store_true")
    args = parser.parse_args()

    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.bind(("127.0.0.1", args.port))
    print(f"query: answering on udp 127.0.0.1:{args.port}", flush=True)
    while True:
        data, peer = sock.recvfrom(512)
        if len(data) >= 11 and data[:4] == b"SAMP" and data[10:11] == b"i":
            sock.sendto(data[:11] + struct.pack("<?HH", args.password, args.players, args.max_players), peer)


if __name__ == "__main__":
    main()
