#!/usr/bin/env bash
# Builds the Windows app and the tests, then runs the page check and the tests inside a network
# namespace of their own: Caster's scan multicasts on every interface it sees, so it and the cast
# stand-ins only ever see the namespace's veth pair and loopback. Needs root, for `ip netns`.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build windows/Sybelor.Windows.csproj
dotnet build tests/Sybelor.Tests.csproj
ns=sybelor-test
ip netns del $ns 2>/dev/null || true
ip netns add $ns
trap 'ip netns del $ns' EXIT
ip -n $ns link set lo up
ip -n $ns link add veth-a type veth peer name veth-b
ip -n $ns addr add 10.213.0.1/24 dev veth-a
ip -n $ns addr add 10.213.0.2/24 dev veth-b
ip -n $ns link set veth-a up
ip -n $ns link set veth-b up
# Multicast leaves through the pair; there is no other route out of the namespace.
ip -n $ns route add 224.0.0.0/4 dev veth-a

# The texts the Mac rewrites in bridge.js, which it refuses to start without.
for text in "window.chrome.webview.postMessage({ m: method, a: args || [] });" NATIVE_PLAYER CAST_KINDS CAN_MIRROR \
    "post('open', [tk, url, ua, startMs, title || 'SYBELOR']);" "Recording saved in Videos › SYBELOR"; do
  grep -qF "$text" src/bridge.js || { echo "bridge.js lacks: $text"; exit 1; }
done
# The page with bridge.js injected first (NATIVE_PLAYER as Windows sets it, the cast kinds as the
# Mac sets them, CAN_MIRROR left as Windows leaves it), a stand-in webview that keeps every post,
# and tests/page-check.js last.
page=$(mktemp -d)
python3 - "$page/check.html" <<'EOF'
import sys
bridge = open('src/bridge.js').read().replace('NATIVE_PLAYER', 'true').replace('CAST_KINDS', "'cast,dlna'")
webview = 'window.chrome = { webview: { posts: [], postMessage: function (m) { this.posts.push(m); } } };'
html = open('web/index.html').read().replace('<head>', '<head><script>' + webview + bridge + '</script>', 1)
html = html.replace('</body>', '<script>' + open('tests/page-check.js').read() + '</script></body>', 1)
open(sys.argv[1], 'w').write(html)
EOF
ip netns exec $ns chromium --headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking \
  --disable-component-update --disable-sync --user-data-dir="$page/profile" --dump-dom "file://$page/check.html" 2>/dev/null \
  | sed -n '/<pre id="result">/,/<\/pre>/p' | sed 's/<[^>]*>//g' | tee "$page/result"
grep -q " passed, 0 failed" "$page/result"

ip netns exec $ns dotnet test tests/Sybelor.Tests.csproj --no-build
