"""Build step: copies Resources/ with aapt's lower-case file names, runs aapt, writes R as Xamarin's Resource class."""
import os, re, shutil, subprocess, sys

res, manifest, framework, work, out = sys.argv[1:6]
names = {}
shutil.rmtree(work, ignore_errors=True)
for kind in os.listdir(res):
    os.makedirs(os.path.join(work, "res", kind))
    for f in os.listdir(os.path.join(res, kind)):
        base, ext = os.path.splitext(f)
        names[(kind.split("-")[0], base.lower())] = base
        shutil.copy(os.path.join(res, kind, f), os.path.join(work, "res", kind, base.lower() + (".xml" if ext == ".axml" else ext)))
os.makedirs(os.path.join(work, "gen"))
subprocess.run(["aapt", "package", "-m", "-J", os.path.join(work, "gen"), "-M", manifest, "-S", os.path.join(work, "res"), "-I", framework], check=True)
classes = {"anim": "Animation", "drawable": "Drawable", "id": "Id", "layout": "Layout", "menu": "Menu", "string": "String", "color": "Color", "style": "Style"}
java = open([os.path.join(d, f) for d, _, fs in os.walk(os.path.join(work, "gen")) for f in fs if f == "R.java"][0]).read()
lines = ["namespace GaldaLin.TouchApp.Viewer.Android", "{", "\tpublic partial class Resource", "\t{"]
for kind, body in re.findall(r"static final class (\w+) \{(.*?)\}", java, re.S):
    if kind not in classes:
        continue
    lines.append("\t\tpublic partial class %s\n\t\t{" % classes[kind])
    for name, value in re.findall(r"int (\w+)=(0x[0-9a-f]+);", body):
        lines.append("\t\t\tpublic const int %s = %s;" % (names.get((kind, name), name), value))
    lines.append("\t\t}")
lines += ["\t}", "}", ""]
open(out, "w").write("\n".join(lines))
