// Stand-in build step (not SharePoint). Mono's System.Web has no WebPartManager and no WebPartDisplayMode, and its
// WebPart.SetPersonalizationDirty() throws; the SharePoint stand-in assembly declares the two types and a static
// WebPartManager.SetPersonalizationDirty(WebPart). This rewrites, in the built web part, the scope of those two type references
// from System.Web to Microsoft.SharePoint (adding the assembly reference if missing), and its calls of
// SetPersonalizationDirty() into calls of that static method (the part becomes its argument). Nothing else changes; running
// twice is fine.
// Usage: mono Retarget.exe <AEListSearchWebpart.dll> <full stand-in Microsoft.SharePoint.dll>
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

static class Retarget
{
    static int Main(string[] args)
    {
        if (args.Length != 2) { Console.Error.WriteLine("usage: Retarget <assembly.dll> <Microsoft.SharePoint.dll>"); return 2; }
        string dll = Path.GetFullPath(args[0]), pdb = Path.ChangeExtension(dll, ".pdb");
        string[] names = { "WebPartManager", "WebPartDisplayMode" };
        const string ns = "System.Web.UI.WebControls.WebParts";
        bool symbols = File.Exists(pdb);
        string tmpDir = Path.Combine(Path.GetDirectoryName(dll), "retarget.tmp"), done;
        using (var stub = AssemblyDefinition.ReadAssembly(args[1]))
        using (var module = ModuleDefinition.ReadModule(dll, new ReaderParameters { InMemory = true, ReadSymbols = symbols }))
        {
            AssemblyNameDefinition sp = stub.Name;
            foreach (var n in names)
                if (stub.MainModule.GetType(ns, n) == null) { Console.Error.WriteLine("Retarget: " + args[1] + " lacks " + ns + "." + n); return 1; }
            var dirty = stub.MainModule.GetType(ns, "WebPartManager").Methods.FirstOrDefault(m => m.Name == "SetPersonalizationDirty" && m.IsStatic);
            if (dirty == null) { Console.Error.WriteLine("Retarget: " + args[1] + " lacks WebPartManager.SetPersonalizationDirty(WebPart)"); return 1; }
            var types = module.GetTypeReferences().Where(t => t.Namespace == ns && names.Contains(t.Name)
                && t.Scope is AssemblyNameReference && t.Scope.Name == "System.Web").ToList();
            var calls = module.GetTypes().SelectMany(t => t.Methods).Where(m => m.HasBody).SelectMany(m => m.Body.Instructions)
                .Where(i => i.Operand is MethodReference && ((MethodReference)i.Operand).Name == "SetPersonalizationDirty"
                    && ((MethodReference)i.Operand).HasThis && ((MethodReference)i.Operand).DeclaringType.FullName == ns + ".WebPart").ToList();
            if (types.Count == 0 && calls.Count == 0) { Console.WriteLine("Retarget: " + Path.GetFileName(dll) + " already retargeted"); return 0; }
            var target = module.AssemblyReferences.FirstOrDefault(r => r.Name == sp.Name);
            if (target == null)
            {
                target = new AssemblyNameReference(sp.Name, sp.Version) { PublicKeyToken = sp.PublicKeyToken, Culture = sp.Culture };
                module.AssemblyReferences.Add(target);
            }
            foreach (var t in types) t.Scope = target;
            var call = module.ImportReference(dirty);
            foreach (var i in calls) { i.OpCode = OpCodes.Call; i.Operand = call; }
            done = string.Join(", ", types.Select(t => t.Name).Concat(calls.Select(i => "SetPersonalizationDirty()"))) + " -> " + sp.Name;
            Directory.CreateDirectory(tmpDir);
            module.Write(Path.Combine(tmpDir, Path.GetFileName(dll)), new WriterParameters { WriteSymbols = symbols });
        }
        File.Copy(Path.Combine(tmpDir, Path.GetFileName(dll)), dll, true);
        if (symbols) File.Copy(Path.Combine(tmpDir, Path.GetFileName(pdb)), pdb, true);
        Directory.Delete(tmpDir, true);
        Console.WriteLine("Retarget: " + Path.GetFileName(dll) + ": " + done);
        return 0;
    }
}
