#!/bin/sh
# Test data: a fake adb for the USB discovery tests, placed as tools/adb.exe beside the test
# assembly. "devices -l" lists what devices.txt beside it holds; every other command answers.
if [ "$1" = devices ]; then
  echo "List of devices attached"
  cat "$(dirname "$0")/devices.txt" 2>/dev/null
  echo
fi
