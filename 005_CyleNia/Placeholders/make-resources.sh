#!/bin/bash
# Stands in for the program's images (Properties/Resources.resx and its image files, none of which is
# in the first commit): writes Resources.resources beside this script, one blank 16x16 picture for
# every Bitmap and Icon that src/BridaNo/Properties/Resources.Designer.cs names, and an empty string
# for each string. The font OratorStd is not in it. Needs Mono's resgen and ImageMagick.
set -e
here="$(cd "$(dirname "$0")" && pwd)"
designer="$here/../src/BridaNo/Properties/Resources.Designer.cs"
work="$(mktemp -d)"
trap 'rm -rf "$work"' EXIT
convert -size 16x16 xc:none "$work/blank.png"
convert -size 16x16 xc:none "$work/blank.ico"
{
  echo '<?xml version="1.0" encoding="utf-8"?>'
  echo '<root>'
  echo '  <resheader name="resmimetype"><value>text/microsoft-resx</value></resheader>'
  echo '  <resheader name="version"><value>2.0</value></resheader>'
  echo '  <resheader name="reader"><value>System.Resources.ResXResourceReader, System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</value></resheader>'
  echo '  <resheader name="writer"><value>System.Resources.ResXResourceWriter, System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</value></resheader>'
  echo '  <assembly alias="System.Windows.Forms" name="System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" />'
  # Each property: its type on the "internal static" line, its resource name in the Get call after it.
  awk '
    /internal static System.Drawing.Bitmap / { kind = "bitmap" }
    /internal static System.Drawing.Icon / { kind = "icon" }
    /internal static string / { kind = "string" }
    /internal static byte\[\] / { kind = "" }
    /ResourceManager\.Get(Object|String)\("/ {
      match($0, /\("[^"]*"/); name = substr($0, RSTART + 2, RLENGTH - 3)
      if (kind == "bitmap") printf "  <data name=\"%s\" type=\"System.Resources.ResXFileRef, System.Windows.Forms\"><value>blank.png;System.Drawing.Bitmap, System.Drawing</value></data>\n", name
      else if (kind == "icon") printf "  <data name=\"%s\" type=\"System.Resources.ResXFileRef, System.Windows.Forms\"><value>blank.ico;System.Drawing.Icon, System.Drawing</value></data>\n", name
      else if (kind == "string") printf "  <data name=\"%s\" xml:space=\"preserve\"><value></value></data>\n", name
      kind = ""
    }' "$designer"
  echo '</root>'
} > "$work/Resources.resx"
(cd "$work" && resgen Resources.resx Resources.resources > /dev/null)
cp "$work/Resources.resources" "$here/Resources.resources"
