#!/usr/bin/env python3
"""Stand-in setup for the accounting program's SDK: writes the registry values that ComLib's Admin reads
(DIRECTORIOBASE, DIRECTORIODATOS) into Mono's file-based registry, all pointing at FOLDER (the SDK stand-in's base
folder, where the company databases of the SQL Server stand-in may also live). The key names are read from Admin.cs.

    python3 stubs/sdk/setup_registry.py FOLDER
"""
import os, re, sys

folder = os.path.abspath(sys.argv[1])
here = os.path.dirname(os.path.abspath(__file__))
admin = open(os.path.join(here, "..", "..", "002_ComLib", "src", "Admin.cs"), encoding="utf-8").read()
for key in sorted(set(re.findall(r'@"HKEY_LOCAL_MACHINE\\SOFTWARE\\([^"]+)"', admin))):
    target = os.path.join("/etc/mono/registry/LocalMachine/software", *key.lower().split("\\"))
    os.makedirs(target, exist_ok=True)
    with open(os.path.join(target, "values.xml"), "w", encoding="utf-8") as f:
        f.write('<values>\n<value name="DIRECTORIOBASE" type="string">%s</value>\n'
                '<value name="DIRECTORIODATOS" type="string">%s</value>\n</values>\n' % (folder, folder))
