@echo off
rem Stand-in for the game, which cannot be had here: shows the Config.ini that the launcher wrote.
echo Jogo de teste (stand-in) - Config.ini:
type Config.ini
pause
