#!/usr/bin/env bash
# Builds JALVIVIK Music Downloader and runs it against the web stand-in (stubs/web) on its sample data,
# with media and a cover made by ffmpeg. Usage: ./run.sh [YOUTUBE_URL]  (with none, the program asks).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src -nologo -v q </dev/null
data=$(mktemp -d)
cp -r stubs/web/sample/. "$data"
mkdir -p "$data/media" "$data/covers/image/sample" "$HOME/Music"
ffmpeg -nostdin -v error -f lavfi -i sine=frequency=440:duration=3 -c:a aac "$data/media/sampleAudio.m4a"
ffmpeg -nostdin -v error -f lavfi -i testsrc=size=160x120:duration=3 -f lavfi -i sine=duration=3 -shortest "$data/media/sampleVideo.mp4"
ffmpeg -nostdin -v error -f lavfi -i testsrc=size=300x300 -frames:v 1 "$data/covers/image/sample/1000x1000bb.jpg"
port=${PORT:-8765}
python3 stubs/web/webstub.py "$port" "$data" >"$data/webstub.log" 2>&1 &
stub=$!
trap 'kill $stub; rm -rf "$data"' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do
  kill -0 $stub; sleep 0.2
done
HTTPS_PROXY="http://127.0.0.1:$port" SSL_CERT_FILE="$data/ca.pem" dotnet src/bin/Debug/net10.0/CP_Music_Downloader.dll "$@"
