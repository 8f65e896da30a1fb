#!/bin/sh
# Stand-in for the user's web browser: appends the address it is given to the file named by
# BROWSER_LOG (default /tmp/renverio-browser.txt). Use it as BROWSER=/path/to/stubs/browser.sh,
# which xdg-open (the opener Mono uses on Linux) honours.
printf '%s\n' "$*" >> "${BROWSER_LOG:-/tmp/renverio-browser.txt}"
