#!/usr/bin/env python3
"""Keeps src/GalriNor.csproj's "not yet in the build" list: a file is listed while it has a compile
error with what is in. Each round builds, runs ../shared/census, lists every src/ file with an
error (an .axaml goes with its code-behind) and repeats until the rest compiles.
--retry: first takes every listed file back in, so that all that compiles now comes in.
Files in the "stays out" group (they repeat another file) are left alone."""
import os, re, shutil, subprocess, sys
os.chdir(os.path.join(os.path.dirname(os.path.abspath(__file__)), '..'))
PROJ = 'src/GalriNor.csproj'
STUBS = ['stubs/ACadSharp/ACadSharp.csproj', 'stubs/TriangleNet/TriangleNet.csproj']
MARK = '  <!-- not yet in the build -->\n  <ItemGroup>\n'

def read():
    text = open(PROJ).read()
    head, tail = text.split(MARK)
    listed = re.findall(r'<(?:Compile|AvaloniaXaml) Remove="([^"]+)"', tail.split('</ItemGroup>')[0])
    return head, set(listed)

def write(head, listed):
    rows = []
    for path in sorted(listed):
        kind = 'AvaloniaXaml' if path.endswith('.axaml') else 'Compile'
        rows.append(f'    <{kind} Remove="{path}" />\n')
    open(PROJ, 'w').write(head + MARK + ''.join(rows) + '  </ItemGroup>\n</Project>\n')

head, listed = read()
if '--retry' in sys.argv:
    listed = set()
while True:
    for path in list(listed):
        if path.endswith('.axaml.cs'):
            listed.add(path[:-3])
    listed = {p for p in listed if os.path.exists('src/' + p)}
    write(head, listed)
    shutil.rmtree('src/obj/Debug/net10.0/generated', ignore_errors=True)
    build = subprocess.run(['dotnet', 'build', PROJ, '-nologo', '-v', 'q'], capture_output=True, text=True).stdout
    subprocess.run(['../shared/census', PROJ] + STUBS, capture_output=True)
    bad = set()
    for m in re.finditer(r'^\s*\S*?/src/(\S+?)(?:\([\d,]+\))?\s*: [^:]*error', build, re.M):
        bad.add(m.group(1))
        if m.group(1).endswith('.axaml'):
            bad.add(m.group(1) + '.cs')
    for m in re.finditer(r'/generated/\S*?/([\w.]+)\.g\.cs\(\d+,\d+\): error|error AXN\d+: .*?for type \'([\w.]+)\'', build):
        found = subprocess.run(['grep', '-rl', '--include=*.axaml', f'x:Class="{m.group(1) or m.group(2)}"', 'src'], capture_output=True, text=True).stdout.split()
        bad |= {p[4:] for p in found}
    for line in open(os.environ.get('TMPDIR', '/tmp') + '/census.txt'):
        if ': CS8795:' in line:
            continue  # [GeneratedRegex] parts: the census runs no regex generator, the build does
        path = line.split('(')[0]
        if path.startswith('src/'):
            bad.add(path[4:])
        elif '/generated/' in path:
            m = re.search(r'([\w.]+)\.g\.cs', path)
            if m:
                cls = m.group(1).split('.')[-1]
                bad |= {p[4:] for p in subprocess.run(['git', 'ls-files', f'src/*{cls}.axaml.cs', f'src/*{cls}.axaml'], capture_output=True, text=True).stdout.split()}
    bad -= listed
    print(f'{len(listed)} listed, {len(bad)} more with errors', flush=True)
    if not bad:
        break
    listed |= bad
