#!/usr/bin/env bash
# Stand-in for the air-quality feed (aqiSign.cfm), which can't be reached here: answers
# GET /aqiSign.cfm on 127.0.0.1 with the AQI value it was started with.
# Usage: stubs/aqi-feed.sh VALUE [PORT, default 8000]
dir=$(mktemp -d)
printf %s "$1" > "$dir/aqiSign.cfm"
exec python3 -m http.server --bind 127.0.0.1 --directory "$dir" "${2:-8000}"
