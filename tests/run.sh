#!/usr/bin/env bash
# Builds the Windows app and the tests, then runs the tests inside a network namespace of their
# own: Caster's scan multicasts on every interface it sees, so it and the cast stand-ins only ever
# see the namespace's veth pair and loopback. Needs root, for `ip netns`.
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
ip netns exec $ns dotnet test tests/Sybelor.Tests.csproj --no-build
