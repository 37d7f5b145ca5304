#!/bin/sh
# Points the current user's App Paths\excel.exe default value, which `--launch-excel` reads, at the
# Excel stand-in beside this script, in Mono's registry folder for HKEY_CURRENT_USER.
key="$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/app paths/excel.exe"
mkdir -p "$key"
printf '<values>\n<value name=""\ntype="string">%s</value>\n</values>\n' "$(cd "$(dirname "$0")" && pwd)/excel.exe" > "$key/values.xml"
