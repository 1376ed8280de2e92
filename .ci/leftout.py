#!/usr/bin/env python3
"""Recomputes src/LeftOut.props: builds src/SelraNia.Server.csproj, leaves out every file that has an error,
and builds again until the build is clean. Run from the project's root: python3 .ci/leftout.py"""
import os, re, subprocess

props = 'src/LeftOut.props'

def write(out):
    items = ''.join(f'    <LeftOut Include="{p}" />\n' for p in sorted(out))
    with open(props, 'w') as f:
        f.write(f'<Project>\n  <ItemGroup>\n{items}  </ItemGroup>\n</Project>\n')

out = set()
write(out)
while True:
    log = subprocess.run(['dotnet', 'build', 'src/SelraNia.Server.csproj', '-nologo', '-clp:NoSummary'],
                         capture_output=True, text=True).stdout
    bad = set()
    for m in re.finditer(r'^\s*(/\S.*?|\S.*?)\(\d+,\d+\): error CS\d+', log, re.M):
        bad.add(os.path.relpath(os.path.abspath(m.group(1)), 'src').replace(os.sep, '\\'))
    other = re.findall(r'error (?:NU|MSB)\d+.*', log)
    if other:
        raise SystemExit('\n'.join(other))
    print(f'{len(bad)} more files with errors', flush=True)
    if not bad:
        break
    if bad <= out:
        raise SystemExit('errors outside src/: ' + ' '.join(sorted(bad)))
    out |= bad
    write(out)
print(f'{len(out)} files left out')
