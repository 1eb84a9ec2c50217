# Sourced by stubs/start, stubs/plug and test.sh: builds the stand-ins of this folder into stubs/bin/
# and points the connector's device layer and Mono's HKEY_LOCAL_MACHINE at the stand-in's folders.
# The connector runs under "mono" with LD_PRELOAD="$STUB_PRELOAD" (Mono looks kernel32.dll's
# functions up in its own process); it is left out of the environment so that other programs
# keep their own.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
root=$(dirname "$stubs")
export STUB_USB_DEVICES=${STUB_USB_DEVICES:-$stubs/run/devices}
export MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-$stubs/run/registry}
mkdir -p "$stubs/bin" "$STUB_USB_DEVICES" "$MONO_REGISTRY_PATH"
if [ "$stubs/windows-usb.c" -nt "$stubs/bin/libwindows-usb.so" ]; then
  gcc -shared -fPIC -O2 -o "$stubs/bin/libwindows-usb.so" "$stubs/windows-usb.c"
fi
ln -sf libwindows-usb.so "$stubs/bin/libcfgmgr32.so"
ln -sf libwindows-usb.so "$stubs/bin/libsetupapi.so"
if [ "$stubs/Plug.cs" -nt "$stubs/bin/plug.exe" ]; then
  mcs -nologo -out:"$stubs/bin/plug.exe" "$stubs/Plug.cs"
fi
export LD_LIBRARY_PATH=$stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
STUB_PRELOAD=$stubs/bin/libwindows-usb.so
