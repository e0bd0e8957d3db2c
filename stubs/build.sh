#!/bin/sh
# Builds the Win32 stand-in libraries (win32/<dll>.c -> win32/out/lib<dll>.so, found by Mono through
# LD_LIBRARY_PATH) and links the path Dashboard runs PowerShell under; skips what is up to date.
set -e
cd "$(dirname "$0")"
mkdir -p win32/out
for source in win32/*.c; do
  name=$(basename "$source" .c)
  target=win32/out/lib$name.so
  if [ ! -e "$target" ] || [ "$source" -nt "$target" ] || [ win32/win32.h -nt "$target" ]; then
    gcc -shared -fPIC -O2 -Wall -o "$target" "$source"
  fi
done
# The tools that answer the same way are links to one script, made here rather than committed.
for tool in bcdedit.exe cmd.exe control.exe dfrgui.exe eventvwr.msc ipconfig.exe net.exe netsh.exe notepad.exe perfmon.exe pnputil.exe powershell.exe shutdown.exe taskkill.exe taskmgr.exe winget.exe wsreset.exe; do
  ln -sf nothing-to-report "tools/$tool"
done
mkdir -p tools/WindowsPowerShell/v1.0
ln -sf ../../nothing-to-report tools/WindowsPowerShell/v1.0/powershell.exe
# Mono finds "WindowsPowerShell\v1.0\powershell.exe" on PATH only as a file of that literal name beside
# the folders it names; the backslash name is made here because Windows checkouts can't hold it.
ln -sf nothing-to-report 'tools/WindowsPowerShell\v1.0\powershell.exe'
# WinGet is an execution alias in the user's WindowsApps folder, which Mono puts under XDG_DATA_HOME.
apps="${XDG_DATA_HOME:-$HOME/.local/share}/Microsoft/WindowsApps"
mkdir -p "$apps"
ln -sf "$PWD/tools/winget.exe" "$apps/winget.exe"
