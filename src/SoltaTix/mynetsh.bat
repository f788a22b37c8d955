@echo off
rem Adds the firewall rule for the given name and program: mynetsh.bat <name> "<program>"
netsh advfirewall firewall add rule name="%~1" dir=in action=allow program="%~2" enable=yes
