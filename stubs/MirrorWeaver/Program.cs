// Stand-in for Mirror's weaver: rewrites Game.dll after it is compiled so that a [Command], [ClientRpc] or [TargetRpc]
// method first hands its call to Mirror (NetworkBehaviour.WeavedCall with the method's name and arguments). Mirror sends it
// (to the server, or to the clients) and the body runs where it arrives; the body runs at once only when WeavedCall says so.
// Usage: MirrorWeaver ASSEMBLY [REFERENCE;REFERENCE...]
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

public static class Program
{
    private static readonly string[] Remote = { "Mirror.CommandAttribute", "Mirror.ClientRpcAttribute", "Mirror.TargetRpcAttribute" };
    private const string Marker = "GeneratedNetworkCode";

    public static int Main(string[] args)
    {
        var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(args[0])));
        if (args.Length > 1)
            foreach (var dir in args[1].Split(';', StringSplitOptions.RemoveEmptyEntries).Select(Path.GetDirectoryName).Distinct())
                resolver.AddSearchDirectory(dir);
        bool symbols = File.Exists(Path.ChangeExtension(args[0], ".pdb"));
        using var assembly = AssemblyDefinition.ReadAssembly(args[0], new ReaderParameters { ReadWrite = true, ReadSymbols = symbols, AssemblyResolver = resolver });
        var module = assembly.MainModule;
        // Woven once: an incremental build that did not compile again finds its marker.
        if (module.Types.Any(t => t.Namespace == "Mirror" && t.Name == Marker)) return 0;

        var unity = module.AssemblyReferences.FirstOrDefault(r => r.Name == "UnityEngine");
        if (unity == null) return 0;
        var behaviour = new TypeReference("Mirror", "NetworkBehaviour", module, unity);
        var call = new MethodReference("WeavedCall", module.TypeSystem.Boolean, behaviour);
        call.Parameters.Add(new ParameterDefinition(behaviour));
        call.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));
        call.Parameters.Add(new ParameterDefinition(new ArrayType(module.TypeSystem.Object)));

        int woven = 0;
        foreach (var type in module.GetTypes())
            foreach (var method in type.Methods.Where(m => m.HasBody && !m.IsStatic && m.CustomAttributes.Any(a => Remote.Contains(a.AttributeType.FullName))))
            {
                if (method.ReturnType.MetadataType != MetadataType.Void)
                {
                    Console.Error.WriteLine($"MirrorWeaver: {type.FullName}.{method.Name} must return void; left as it is.");
                    continue;
                }
                Weave(method, call, module);
                woven++;
            }

        module.Types.Add(new TypeDefinition("Mirror", Marker, TypeAttributes.Class | TypeAttributes.Abstract | TypeAttributes.Sealed | TypeAttributes.NotPublic, module.TypeSystem.Object));
        assembly.Write(new WriterParameters { WriteSymbols = symbols });
        Console.WriteLine($"MirrorWeaver: {woven} remote calls woven in {Path.GetFileName(args[0])}");
        return 0;
    }

    /// <summary>Puts before the body: if (NetworkBehaviour.WeavedCall(this, "Name", new object[] { args })) return;</summary>
    private static void Weave(MethodDefinition method, MethodReference call, ModuleDefinition module)
    {
        var il = method.Body.GetILProcessor();
        var first = method.Body.Instructions[0];
        var code = new System.Collections.Generic.List<Instruction>
        {
            il.Create(OpCodes.Ldarg_0),
            il.Create(OpCodes.Ldstr, method.Name),
            il.Create(OpCodes.Ldc_I4, method.Parameters.Count),
            il.Create(OpCodes.Newarr, module.TypeSystem.Object),
        };
        for (int i = 0; i < method.Parameters.Count; i++)
        {
            var p = method.Parameters[i];
            code.Add(il.Create(OpCodes.Dup));
            code.Add(il.Create(OpCodes.Ldc_I4, i));
            code.Add(il.Create(OpCodes.Ldarg, p));
            if (p.ParameterType.IsValueType) code.Add(il.Create(OpCodes.Box, p.ParameterType));
            code.Add(il.Create(OpCodes.Stelem_Ref));
        }
        code.Add(il.Create(OpCodes.Call, call));
        code.Add(il.Create(OpCodes.Brfalse, first));
        code.Add(il.Create(OpCodes.Ret));
        foreach (var instruction in code) il.InsertBefore(first, instruction);
    }
}
