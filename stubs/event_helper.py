#!/usr/bin/env python3
"""Stands in for TelraRo's event helper: the helper process and its script that read the poker
client's tables and stream their events to stdout, one JSON object per line (see PythonEventFeed).

Self-check, `event_helper.py A B C D` where C is no file: exits 0, as a working helper does.
Run, `event_helper.py A B FILE [BUNDLE]`: writes the recorded event lines of FILE to stdout as the
helper streams them, then stays up, as the helper does, until its stdin closes or it is killed.
It names its process id on stderr, where the feed logs the helper's messages.
"""
import os
import sys


def main(args):
    if len(args) < 3 or not os.path.isfile(args[2]):
        return 0
    print("event helper stand-in, pid %d" % os.getpid(), file=sys.stderr, flush=True)
    with open(args[2], encoding="utf-8") as events:
        for line in events:
            sys.stdout.write(line)
    sys.stdout.flush()
    sys.stdin.read()
    return 0


sys.exit(main(sys.argv[1:]))
