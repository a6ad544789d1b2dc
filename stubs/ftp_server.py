"""Stand-in for the crash report FTP server (crashreports.example), which can't be had here.

It accepts the login the launcher sends (user FTP_USERNAME, empty password) and stores the
uploaded files in FOLDER. Run with Debian's python3-pyftpdlib:

    /usr/bin/python3 stubs/ftp_server.py PORT FOLDER

It listens on 127.0.0.1:PORT until it is stopped.
"""
import sys

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer

port, folder = int(sys.argv[1]), sys.argv[2]
authorizer = DummyAuthorizer()
authorizer.add_user("FTP_USERNAME", "", folder, perm="elw")
FTPHandler.authorizer = authorizer
FTPServer(("127.0.0.1", port), FTPHandler).serve_forever()
