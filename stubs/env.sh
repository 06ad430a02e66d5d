# Sourced (". stubs/env.sh") before a build, a run or the tests: builds the Windows-desktop
# stand-in and points Mono at the stand-ins in stubs/.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
gcc -shared -fPIC -O2 -o "$stubs/desktop/libdesktop.so" "$stubs/desktop/desktop.c" -lX11 /usr/lib/libgdiplus.so.0 || return 1
sed -e "s#\(dll=\"gdi32\(\.dll\)\?\" target=\)\"libgdiplus.so.0\"#\1\"$stubs/desktop/libdesktop.so\"#" \
    -e "s#</configuration>#\t<dllmap dll=\"i:user32.dll\" target=\"$stubs/desktop/libdesktop.so\" os=\"!windows\"/>\n\t<dllmap dll=\"i:shell32.dll\" target=\"$stubs/desktop/libdesktop.so\" os=\"!windows\"/>\n&#" \
    /etc/mono/config > "$stubs/desktop/mono-config"
export MONO_CONFIG="$stubs/desktop/mono-config"
export MONO_PATH="$stubs/System.Management/bin/Debug/net48"
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-${TMPDIR:-/tmp}/selvotia-registry}"
export PATH="$stubs/rundll32:$PATH"
