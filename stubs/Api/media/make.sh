#!/usr/bin/env bash
# Makes the stand-in's media (run once; the results are committed): click tracks at stated tempos (4/4, accented
# downbeat), tones, and HLS renditions of click-120 in AAC (fMP4) and Opus (Ogg). Needs sox, lame and ffmpeg.
set -euo pipefail
cd "$(dirname "$0")"; t=$(mktemp -d)
mp3() { lame --quiet -t -b 32 -m m --resample 22.05 "$1" "$2"; }
click() { # bpm bars
  local gap; gap=$(echo "60/$1 - 0.03" | bc -l)
  sox -n -r 22050 -c 1 $t/a.wav synth 0.03 sine 2000 fade 0 0.03 0.02 pad 0 $gap
  sox -n -r 22050 -c 1 $t/b.wav synth 0.03 sine 1000 fade 0 0.03 0.02 pad 0 $gap
  sox $t/a.wav $t/b.wav $t/b.wav $t/b.wav $t/bar.wav
  sox $t/bar.wav $t/c.wav repeat $(($2 - 1)); mp3 $t/c.wav click-$1.mp3
}
click 90 12; click 100 10; click 120 20; click 128 32; click 140 28
tone() { sox -n -r 22050 -c 1 $t/t.wav synth $2 $3 fade 0.5 $2 1 vol 0.5; mp3 $t/t.wav $1.mp3; }
tone tone-a 20 "sine 440"; tone chord 50 "sine 261.6 sine 329.6"; tone sweep 27 "sine 200-1200"; tone noise 45 "pinknoise"
sox -n -r 22050 -c 1 $t/t.wav synth 36 sine 329.6 synth 36 sine mix 392 fade 0.5 36 1 vol 0.5; mp3 $t/t.wav tone-e.mp3
for p in aac_160:160k aac_96:96k; do
  d=click-120/${p%%:*}; mkdir -p $d
  ffmpeg -v error -y -i click-120.mp3 -c:a aac -b:a ${p#*:} -f hls -hls_time 10 -hls_playlist_type vod -hls_segment_type fmp4 \
    -hls_fmp4_init_filename init.mp4 -hls_segment_filename "$d/seg%d.m4s" $d/playlist.m3u8
done
mkdir -p click-120/opus_64
ffmpeg -v error -y -i click-120.mp3 -c:a libopus -b:a 64k -f segment -segment_time 10 -segment_list click-120/opus_64/playlist.m3u8 \
  -segment_list_type m3u8 "click-120/opus_64/seg%d.ogg"
rm -rf $t
