#!/usr/bin/env python3
"""Adds to src/Localization/StringTable.Accessors.cs every StringTable accessor that the code calls
and StringTable does not hold, in the existing form. Input: a census list (census.txt).
Usage: tools/gen_stringtable_accessors.py CENSUS.txt
Numbered names (GetString4679, CachedText2640, ...) keep their number as index; the others get
indexes of their own after every index in use, and entries already written keep theirs.
Called with () -> method, without -> property, with arguments -> the entry followed by them.
Names reached through `using static Localization.StringTable` are taken from that file's CS0103
errors when they are numbered or short (2-4 letters)."""
import re, sys, collections
census = sys.argv[1]
OUT = 'src/Localization/StringTable.Accessors.cs'
NUMBERED = re.compile(r'^(GetString|GetShortString|CachedString|CachedText|Text|LookupString|LoadString)(\d+)$')
KEYWORDS = set('abstract as base bool break byte case catch char checked class const continue decimal default delegate do double else enum event explicit extern false finally fixed float for foreach goto if implicit in int interface internal is lock long namespace new null object operator out override params private protected public readonly ref return sbyte sealed short sizeof stackalloc static string struct switch this throw true try typeof uint ulong unchecked unsafe ushort using virtual void volatile while'.split())
member = re.compile(r"^(.*?)\((\d+),(\d+)\): CS0117: 'StringTable' does not contain a definition for '([^']+)'")
bare = re.compile(r"^(.*?)\((\d+),(\d+)\): CS0103: The name '([^']+)' does not exist")
uses, lines = collections.defaultdict(set), {}
def source(path):
    if path not in lines:
        lines[path] = open(path, encoding='utf-8-sig').read().split('\n')
    return lines[path]
for row in open(census, encoding='utf-8'):
    m = member.match(row) or bare.match(row)
    if not m:
        continue
    path, line, col, name = m.group(1), int(m.group(2)), int(m.group(3)), m.group(4)
    if m.re is bare and not (re.search(r'using static (global::)?Localization\.StringTable;', '\n'.join(source(path)))
                             and (NUMBERED.match(name) or re.fullmatch(r'[A-Za-z]{2,4}', name))):
        continue
    text = source(path)[line - 1]
    at = text.find(name, max(0, col - 6))
    rest = text[at + len(name):].lstrip() if at >= 0 else '()'
    uses[name].add('method' if rest.startswith('()') else 'args' if rest.startswith('(') else 'property')
old = open(OUT, encoding='utf-8').read()
rows = re.findall(r'^        public static string @?(\w+)\b.*?Cache\[(\d+)\].*$', old, re.M)
keys = re.findall(r'^            \["([^"]+)"\] = (\d+),$', old, re.M)
written = {name for name, _ in rows}
next_index = int(re.search(r'EntryCount = (\d+);', old).group(1))
existing = set(re.findall(r'public static string @?(\w+)\b', open('src/Localization/StringTable.cs', encoding='utf-8-sig').read() +
                          open('src/Localization/StringTable.ExpressionBodiedAccessors.cs', encoding='utf-8-sig').read() +
                          open('src/Localization/StringTable.TextAccessors.cs', encoding='utf-8-sig').read()))
new = []
for name in sorted(uses):
    if name in written or name in existing or name in ('Text', 'LoadString'):
        continue
    m = NUMBERED.match(name)
    if m:
        n = int(m.group(2))
    else:
        n, next_index = next_index, next_index + 1
    kind = uses[name]
    declared = '@' + name if name in KEYWORDS else name
    entry = f'Cache[{n}] ?? LoadString({n}, 0, 0)'
    if 'args' in kind:
        new.append(f'        public static string {declared}(params object[] values) => Compose({entry}, values);')
    elif 'method' in kind:
        new.append(f'        public static string {declared}() => {entry};')
    else:
        new.append(f'        public static string {declared} => {entry};')
# keyed entries: every StringTable.Text("key") in src/
import glob
keyed = dict(keys)
for path in glob.glob('src/**/*.cs', recursive=True):
    for key in re.findall(r'StringTable\.Text\("([^"]+)"\)', open(path, encoding='utf-8-sig', errors='replace').read()):
        if key not in keyed:
            keyed[key], next_index = str(next_index), next_index + 1
head = old.split('\n\n        private static readonly Dictionary<string, int> TextKeys', 1)[0]
tail = ['', '        private static readonly Dictionary<string, int> TextKeys = new()', '        {']
tail += [f'            ["{key}"] = {n},' for key, n in sorted(keyed.items(), key=lambda kv: int(kv[1]))]
tail += ['        };', '', f'        internal const int EntryCount = {next_index};', '    }', '}', '']
open(OUT, 'w', encoding='utf-8').write(head + ''.join('\n' + row for row in new) + '\n' + '\n'.join(tail))
print(len(new), 'accessors added; entries', next_index, file=sys.stderr)
