#!/usr/bin/env python3
"""Writes src/Localization/StringTable.Accessors.cs: every StringTable accessor that the code calls
and src/Localization does not hold, in the existing form. Input: a census list (census.txt).
Numbered names (GetString4679, CachedText2640, ...) keep their number as index; the others get
indexes of their own after the highest index in use. Called with () -> method, else a property;
called with arguments -> the entry followed by its arguments."""
import json, re, sys, collections
census, out = sys.argv[1], sys.argv[2]
NUMBERED = re.compile(r'^(GetString|CachedString|CachedText|Text|LookupString|LoadString)(\d+)$')
pat = re.compile(r"^(.*?)\((\d+),(\d+)\): CS0117: 'StringTable' does not contain a definition for '([^']+)'")
uses, lines = collections.defaultdict(set), {}
for row in open(census, encoding='utf-8'):
    m = pat.match(row)
    if not m:
        continue
    path, line, col, name = m.group(1), int(m.group(2)), int(m.group(3)), m.group(4)
    if path not in lines:
        lines[path] = open(path, encoding='utf-8-sig').read().split('\n')
    text = lines[path][line - 1]
    at = text.find(name, max(0, col - 6))
    rest = text[at + len(name):].lstrip() if at >= 0 else '()'
    uses[name].add('method' if rest.startswith('()') else 'args' if rest.startswith('(') else 'property')
used = set()
for path in ['src/Localization/StringTable.cs', 'src/Localization/StringTable.2.cs', 'src/Localization/StringTable.3.cs']:
    used |= {int(n) for n in re.findall(r'Cache\[(\d+)\]', open(path, encoding='utf-8-sig').read())}
index = {}
for name in uses:
    m = NUMBERED.match(name)
    if m:
        index[name] = int(m.group(2))
        used.add(index[name])
next_index = max(used) + 1
for name in sorted(uses):
    if name not in index and name not in ('Text', 'LoadString'):
        index[name] = next_index
        next_index += 1
w = ['// Written by tools/gen_stringtable_accessors.py from the census: the accessors that the code calls',
     '// and the rest of StringTable does not hold, in its form (see StringTable.Loader.cs).',
     'namespace Localization', '{', '    internal partial class StringTable', '    {']
KEYWORDS = set('abstract as base bool break byte case catch char checked class const continue decimal default delegate do double else enum event explicit extern false finally fixed float for foreach goto if implicit in int interface internal is lock long namespace new null object operator out override params private protected public readonly ref return sbyte sealed short sizeof stackalloc static string struct switch this throw true try typeof uint ulong unchecked unsafe ushort using virtual void volatile while'.split())
for name in sorted(index, key=lambda n: index[n]):
    n = index[name]
    declared = '@' + name if name in KEYWORDS else name
    kind = uses[name]
    entry = f'Cache[{n}] ?? LoadString({n}, 0, 0)'
    if 'args' in kind:
        w.append(f'        public static string {declared}(params object[] values) => Compose({entry}, values);')
    elif 'method' in kind:
        w.append(f'        public static string {declared}() => {entry};')
    else:
        w.append(f'        public static string {declared} => {entry};')
keys = sorted({k for path in lines for k in re.findall(r'StringTable\.Text\("([^"]+)"\)', '\n'.join(lines[path]))})
w += ['', '        private static readonly Dictionary<string, int> TextKeys = new()', '        {']
for key in keys:
    w.append(f'            ["{key}"] = {next_index},')
    next_index += 1
w += ['        };', '', f'        internal const int EntryCount = {next_index};', '    }', '}', '']
open(out, 'w', encoding='utf-8').write('\n'.join(w))
print(len(index), 'accessors; entries', next_index, file=sys.stderr)
print('both property and method:', [n for n, k in uses.items() if len(k) > 1], file=sys.stderr)
