@echo off
echo Notes is installed.
pause
