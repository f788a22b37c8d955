#!/bin/sh
# Stand-in for mynetsh.bat and the netsh firewall behind it (Windows' firewall is not rebuilt here): found on PATH, it
# records the rule it is asked to add, "<name> <program>", as a line of firewall-rules.txt beside itself.
echo "$1 $2" >> "$(dirname "$0")/firewall-rules.txt"
