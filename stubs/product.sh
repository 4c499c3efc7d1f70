#!/bin/sh
# Stands in for a launched product: writes the ticket line it reads on stdin to ticket.txt beside
# itself, then stays open as a running product would.
read -r ticket
echo "$ticket" > "$(dirname "$0")/ticket.txt"
while :; do sleep 1; done
