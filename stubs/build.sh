#!/bin/sh
# Builds the stand-ins beside GarleTro.exe: the native Windows API and nsis7z libraries (native/build.sh),
# the client stand-in Ixnevia.exe, the setup stand-in IxneviaSetup.exe (holding the client), and the files
# that the API stand-in (server/ixnevia_api.py) serves: OUTPUT_DIR/server-files/{IxneviaSetup.exe,
# IxneviaSetup.7z, gamelist.xml, bundled/sample-app.zip}, and the setup of an ow-electron app whose id is
# sampleapp (sampleapp-setup.exe, holding the client stand-in as the app).
# Usage: build.sh OUTPUT_DIR
set -e
out="$1"
here="$(cd "$(dirname "$0")" && pwd)"
sh "$here/native/build.sh" "$out"
mcs -nologo -target:winexe -r:System.Windows.Forms -out:"$out/Ixnevia.exe" "$here/client/Ixnevia.cs"
mcs -nologo -out:"$out/IxneviaSetup.exe" -resource:"$out/Ixnevia.exe,Ixnevia.exe" "$here/setup/IxneviaSetup.cs"
files="$out/server-files"
mkdir -p "$files/bundled"
cp "$out/IxneviaSetup.exe" "$files/IxneviaSetup.exe"
rm -f "$files/IxneviaSetup.7z"
(cd "$files" && 7z a -bd IxneviaSetup.7z IxneviaSetup.exe >/dev/null)
echo '<games><game id="5426">Sample Game</game></games>' > "$files/gamelist.xml"
echo 'sample bundled app' > "$files/bundled/sample-app.zip"
mcs -nologo -out:"$files/sampleapp-setup.exe" -resource:"$out/Ixnevia.exe,App.exe" "$here/electron-setup/AppSetup.cs"
