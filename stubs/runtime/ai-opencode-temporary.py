# Stand-in for the server's desktop helper (outside code). It connects nowhere: it waits until
# the file "stop" appears in the work folder given as its argument, then exits 0.
import os
import sys
import time

while not os.path.exists(os.path.join(sys.argv[1], "stop")):
    time.sleep(0.2)
