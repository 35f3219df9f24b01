#!/usr/bin/env python3
"""Stand-in for the networked T3224 label printer: listens on HOST:9100 (raw printing, as the
Standard TCP/IP port sends it) and stores every job it receives as a file in FOLDER.
Usage: t3224.py HOST FOLDER [PORT]"""
import os, socket, sys

host, folder = sys.argv[1], sys.argv[2]
port = int(sys.argv[3]) if len(sys.argv) > 3 else 9100
os.makedirs(folder, exist_ok=True)
server = socket.create_server((host, port), reuse_port=False)
count = len(os.listdir(folder))
while True:
    connection, _ = server.accept()
    with connection:
        data = b""
        while chunk := connection.recv(65536):
            data += chunk
    # A connection that sends nothing is a status check, not a job.
    if data:
        count += 1
        path = os.path.join(folder, "job-%04d.prn" % count)
        with open(path + ".part", "wb") as job:
            job.write(data)
        os.replace(path + ".part", path)
