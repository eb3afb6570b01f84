#!/usr/bin/env python3
"""Stand-in for WinUI's XAML compiler, used only off Windows (XamlCompiler.exe is a Windows program).

It writes, for each .xaml with an x:Class, the half of the class that the real compiler generates, in the
shape of the generated half that the first commit held for DLTResultView: a field for each x:Name outside templates,
InitializeComponent loading the page's ms-appx URI, Connect casting each target and hooking each event
attribute to its handler with +=, and GetBindingConnector. It leaves out what the real compiler also does:
x:Bind is not compiled (Bindings is a member that does nothing), no .xbf is written and the markup itself is not checked. On Windows the real
compiler runs instead and this script is not called.

usage: xaml_standin.py SRC_DIR OUT_DIR FILE.xaml...
"""
import os
import re
import sys
import xml.etree.ElementTree as ET

PRESENTATION = "http://schemas.microsoft.com/winfx/2006/xaml/presentation"
XAML = "http://schemas.microsoft.com/winfx/2006/xaml"
TEMPLATES = {"DataTemplate", "ControlTemplate", "ItemsPanelTemplate"}
X_TYPES = {"String": "string", "Double": "double", "Int32": "int", "Boolean": "bool", "Object": "object"}

HERE = os.path.dirname(os.path.abspath(__file__))
WINUI = {}
EVENTS = set()
for line in open(os.path.join(HERE, "winui-types.txt"), encoding="utf-8"):
    if line.startswith("#events:"):
        EVENTS.update(line.split(":", 1)[1].split())
    elif not line.startswith("#") and ":" in line:
        ns, names = line.split(":", 1)
        for n in names.split():
            WINUI.setdefault(n, ns.strip())


def split_tag(tag):
    if tag.startswith("{"):
        ns, local = tag[1:].split("}", 1)
        return ns, local
    return "", tag


def type_name(tag):
    ns, local = split_tag(tag)
    if ns == PRESENTATION:
        return "global::%s.%s" % (WINUI.get(local, "Microsoft.UI.Xaml.Controls"), local)
    if ns == XAML:
        return X_TYPES.get(local, "object")
    if ns.startswith("using:"):
        return "global::%s.%s" % (ns[len("using:"):], local)
    return "object"


def class_sources(src_dir):
    texts = []
    for root, dirs, files in os.walk(src_dir):
        dirs[:] = [d for d in dirs if d not in ("obj", "bin")]
        for f in files:
            if f.endswith(".cs"):
                with open(os.path.join(root, f), encoding="utf-8-sig", errors="replace") as fh:
                    texts.append(fh.read())
    return texts


def generate(path, src_dir, declared_events):
    tree = ET.parse(path)
    root = tree.getroot()
    cls = root.get("{%s}Class" % XAML)
    if not cls:
        return None
    ns, _, name = cls.rpartition(".")
    fields, cases = [], []
    counter = [0]

    def visit(el, in_template, is_root):
        _, local = split_tag(el.tag)
        if "." in local:  # property element
            for c in el:
                visit(c, in_template, False)
            return
        t = "global::%s" % cls if is_root else type_name(el.tag)
        xname = el.get("{%s}Name" % XAML) or el.get("Name")
        hooks = []
        for k, v in el.attrib.items():
            if k.startswith("{") or "." in k:
                continue
            if (k in EVENTS or k in declared_events) and re.fullmatch(r"[A-Za-z_]\w*", v or ""):
                hooks.append((k, v))
        named = xname and not in_template and not is_root
        if named or hooks:
            counter[0] += 1
            body = []
            target = "this.%s" % xname if named else "element%d" % counter[0]
            if named:
                mod = (el.get("{%s}FieldModifier" % XAML) or "private").lower()
                fields.append("        [global::System.CodeDom.Compiler.GeneratedCodeAttribute(\"Microsoft.UI.Xaml.Markup.Compiler\",\" 3.0.0.2607\")]\n"
                              "        %s %s %s;\n" % (mod, t, xname))
                body.append("                this.%s = WinRT.CastExtensions.As<%s>(target);" % (xname, t))
            elif hooks:
                body.append("                %s %s = WinRT.CastExtensions.As<%s>(target);" % (t, target, t))
            for ev, handler in hooks:
                body.append("                %s.%s += %s;" % (target, ev, handler))
            cases.append("            case %d:\n            {\n%s\n            }\n                break;" % (counter[0], "\n".join(body)))
        child_template = in_template or local in TEMPLATES
        for c in el:
            visit(c, child_template, False)

    visit(root, False, True)
    rel = os.path.relpath(path, src_dir).replace(os.sep, "/")
    bindings = ""
    if "{x:Bind" in open(path, encoding="utf-8-sig").read():
        # x:Bind itself is not compiled; the code-behind's Bindings.Initialize/Update/StopTracking calls
        # get a member of the generated shape that does nothing.
        bindings = """
        private interface I%(name)s_Bindings
        {
            void Initialize();
            void Update();
            void StopTracking();
        }

        private sealed class %(name)s_Bindings : I%(name)s_Bindings
        {
            public void Initialize() { }
            public void Update() { }
            public void StopTracking() { }
        }

        private I%(name)s_Bindings Bindings = new %(name)s_Bindings();
""" % dict(name=name)
    base = type_name(root.tag)
    return """// <auto-generated> by stubs/XamlStandIn/xaml_standin.py from %(rel)s (off Windows only) </auto-generated>
#pragma warning disable 1591, 8618, 8625, 0169, 0649
namespace %(ns)s
{
    partial class %(name)s : %(base)s, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
%(fields)s%(bindings)s
        private bool _contentLoaded;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;
            _contentLoaded = true;
            global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///%(rel)s");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator, global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void Connect(int connectionId, object target)
        {
            switch(connectionId)
            {
%(cases)s
            }
            this._contentLoaded = true;
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {
            return null;
        }
    }
}
""" % dict(rel=rel, ns=ns, name=name, base=base, fields="\n".join(fields), bindings=bindings, cases="\n".join(cases))


def main():
    src_dir, out_dir, files = sys.argv[1], sys.argv[2], sys.argv[3:]
    os.makedirs(out_dir, exist_ok=True)
    sources = class_sources(src_dir)
    declared_events = set()
    for text in sources:
        declared_events.update(re.findall(r"\bevent\s+[\w<>.,?\s]+?\s+(\w+)\s*[;{]", text))
    keep = set()
    for path in files:
        code = generate(path, src_dir, declared_events)
        if code is None:
            continue
        out = os.path.join(out_dir, os.path.relpath(path, src_dir).replace(os.sep, "_").replace(" ", "_") + ".g.cs")
        keep.add(out)
        old = open(out, encoding="utf-8").read() if os.path.exists(out) else None
        if old != code:
            with open(out, "w", encoding="utf-8") as fh:
                fh.write(code)
    for f in os.listdir(out_dir):
        p = os.path.join(out_dir, f)
        if p not in keep:
            os.remove(p)


if __name__ == "__main__":
    main()
