@echo off
echo It is %TIME%.
pause
