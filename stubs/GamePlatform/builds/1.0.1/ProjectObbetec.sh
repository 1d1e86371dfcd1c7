#!/bin/sh
# Stands in for the Project Obbetec game client (not the real game): it writes its arguments and
# its OBBETEC_* environment to launch-record.txt beside this script, then exits 0.
dir=$(cd "$(dirname "$0")" && pwd)
{
  echo "args:"
  printf '%s\n' "$@"
  echo "env:"
  env | grep '^OBBETEC_'
} > "$dir/launch-record.txt"
exit 0
