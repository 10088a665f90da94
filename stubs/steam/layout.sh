#!/bin/sh
# Lays out a stand-in Steam install for the GarsaFen helper under the folder given as $1 (test and
# README data, not a real install):
#   $1/bin/steam                      the stand-in client (stubs/steam/steam), for PATH
#   $1/home/.steam/registry.vdf       AutoLoginUser "tester"; $1/home/.steam/root -> $1/root
#   $1/root/config/loginusers.vdf     two accounts, "tester" the most recent
#   $1/root/linux64/libsteam_api.so   built here with gcc from stubs/steam/steam_api_stub.c
#   $1/root/linux64/dlc.txt           DLC 1042220 installed, 830660 owned only
#   $1/root/steamapps/workshop/content/221100/1559212036   one installed workshop item
# Use with HOME=$1/home STEAM_ROOT=$1/root PATH=$1/bin:$PATH.
set -e
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1" && out=$(cd "$1" && pwd)
mkdir -p "$out/bin" "$out/home/.steam" "$out/root/config" "$out/root/linux64" \
    "$out/root/steamapps/workshop/content/221100/1559212036/addons"
install -m 755 "$here/steam" "$out/bin/steam"
gcc -shared -fPIC -o "$out/root/linux64/libsteam_api.so" "$here/steam_api_stub.c"
ln -sfn "$out/root" "$out/home/.steam/root"
printf '"Registry"\n{\n\t"HKCU"\n\t{\n\t\t"Software"\n\t\t{\n\t\t\t"Valve"\n\t\t\t{\n\t\t\t\t"Steam"\n\t\t\t\t{\n\t\t\t\t\t"AutoLoginUser"\t\t"tester"\n\t\t\t\t}\n\t\t\t}\n\t\t}\n\t}\n}\n' \
    > "$out/home/.steam/registry.vdf"
printf '"users"\n{\n\t"76561198000000002"\n\t{\n\t\t"AccountName"\t\t"other"\n\t\t"MostRecent"\t\t"0"\n\t}\n\t"76561198000000001"\n\t{\n\t\t"AccountName"\t\t"tester"\n\t\t"MostRecent"\t\t"1"\n\t}\n}\n' \
    > "$out/root/config/loginusers.vdf"
printf '1042220 installed\n830660 owned\n' > "$out/root/linux64/dlc.txt"
item="$out/root/steamapps/workshop/content/221100/1559212036"
printf 'name = "Stand-in mod";\n' > "$item/meta.cpp"
head -c 40000 /dev/zero > "$item/addons/stand_in.pbo"
