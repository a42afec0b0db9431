#!/bin/sh
# Builds the stand-in native libraries (user32, kernel32, xinput1_4, SDL2, SDL3) from stubs/native into stubs/lib.
set -e
cd "$(dirname "$0")"
mkdir -p lib
cc() { gcc -std=gnu99 -O2 -Wall -shared -fPIC -fvisibility=hidden -Wl,-Bsymbolic -o "lib/$1" "$2" $3; }
cc libuser32.so native/user32.c
cc libkernel32.so native/kernel32.c
cc libxinput1_4.so native/xinput1_4.c native/devices.c
cc libSDL3.so native/sdl3.c native/devices.c
cc libSDL2.so native/sdl2.c native/devices.c
