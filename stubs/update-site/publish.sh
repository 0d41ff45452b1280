#!/bin/sh
# Stand-in for Skill Finder's download site, which is not in this repo.
# Usage: publish.sh FRAME OUT KEY
# Publishes FRAME (a download folder, or a zip that holds one under skill-finder/)
# into OUT as skill-finder-win.zip and meta.json, signed with KEY (an RSA key,
# made when the file does not exist yet), and prints the key's modulus in base64
# for SKILL_FINDER_UPDATE_KEY. Serve OUT with: python3 -m http.server PORT --bind 127.0.0.1 --directory OUT
set -e
mkdir -p "$2"
zip=$(cd "$2" && pwd)/skill-finder-win.zip
[ -f "$3" ] || openssl genrsa -out "$3" 2048 2>/dev/null
if [ -d "$1" ]; then
  tmp=$(mktemp -d)
  cp -r "$1" "$tmp/skill-finder"
  (cd "$tmp" && python3 -m zipfile -c "$zip" skill-finder/)
  rm -rf "$tmp"
else
  cp "$1" "$zip"
fi
version=$(python3 -c 'import json, sys, zipfile; print(json.loads(zipfile.ZipFile(sys.argv[1]).read("skill-finder/package.json"))["version"])' "$zip")
bytes=$(wc -c < "$zip" | tr -d ' ')
sha=$(sha256sum "$zip" | cut -d' ' -f1)
signature=$(printf 'skill-finder-update v1\n%s\n%s\n%s' "$version" "$bytes" "$sha" | openssl dgst -sha256 -sign "$3" | base64 -w0)
printf '{"version":"%s","bytes":%s,"sha256":"%s","signature":"%s"}\n' "$version" "$bytes" "$sha" "$signature" > "$2/meta.json"
python3 -c 'import base64, sys; print(base64.b64encode(bytes.fromhex(sys.argv[1])).decode())' "$(openssl rsa -in "$3" -noout -modulus | cut -d= -f2)"
