#!/usr/bin/env bash
# One-time setup: installs Debian's Mono packages, which run the server and its tests, and writes
# the registry key that names this checkout's default response data (data/).
set -e
cd "$(dirname "$0")"
if ! command -v mono >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete
fi
key="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/agilent/n8241a"
mkdir -p "$key"
cat > "$key/values.xml" <<XML
<values>
<value name="InstallDir" type="string">$PWD/</value>
<value name="ResponseData" type="string">data/</value>
</values>
XML
