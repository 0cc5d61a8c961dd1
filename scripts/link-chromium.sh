#!/usr/bin/env bash
# Links Debian's Chromium (apt-get install -y chromium) to where the built Playwright looks for its
# headless shell, since Playwright cannot download its own browsers here.
# Usage: scripts/link-chromium.sh [build output folder, default src/bin/Debug/net10.0]
set -euo pipefail

output="${1:-$(dirname "$0")/../src/bin/Debug/net10.0}"
revision=$(grep -A1 '"name": "chromium-headless-shell"' "$output/.playwright/package/browsers.json" \
    | sed -n 's/.*"revision": "\([0-9]*\)".*/\1/p')
case "$(uname -m)" in
    x86_64) platform=linux64 ;;
    aarch64 | arm64) platform=linux-arm64 ;;
    *) echo "link-chromium: no headless shell folder known for $(uname -m)" >&2; exit 1 ;;
esac

folder="$HOME/.cache/ms-playwright/chromium_headless_shell-$revision/chrome-headless-shell-$platform"
mkdir -p "$folder"
ln -sf /usr/lib/chromium/chromium "$folder/chrome-headless-shell"
echo "linked /usr/lib/chromium/chromium to $folder/chrome-headless-shell"
