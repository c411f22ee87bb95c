/*
 * Rewrites IL in a game module with Mono.Cecil so that chosen colour, beat, flag and row values
 * pass through static hook methods taken from a second hooks module, then checks the result. Each
 * Patch method finds its target by type name plus method name, signature or metadata token,
 * confirms that the instruction at each expected IL offset has the expected opcode and operand,
 * and throws PreparationException on a mismatch before editing. Hooks are imported into the target
 * module and inserted either right after an anchor, so they filter the value it pushes, or at
 * method entry, so they rewrite a parameter. The Verify methods rescan the bodies and throw when
 * hook calls are missing or miscounted, or when a SpriteBatch.Begin call remains.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Port.Prepare;

public static partial class GameplayPatcher
{
    private static void VerifySpriteBatches(ModuleDefinition module)
    {
        // Gathers the operand of every instruction in every method body across the types AllTypes
        // yields, keeping only method references, so both checks below look at every call site in
        // the module at once.
        MethodReference[] calls = AllTypes(module.Types).SelectMany(type => type.Methods).Where(method => method.HasBody).SelectMany(method => method.Body.Instructions).Select(instruction => instruction.Operand).OfType<MethodReference>().ToArray();
        // Fails if any call to SpriteBatch.Begin is still present, or if not a single call to
        // DesktopDisplay.Begin exists.
        if (calls.Any(call => call.DeclaringType.FullName == "Microsoft.Xna.Framework.Graphics.SpriteBatch" && call.Name == "Begin") || !calls.Any(call => call.DeclaringType.FullName == "Port.Hooks.DesktopDisplay" && call.Name == "Begin"))
            throw new PreparationException("SpriteBatch scene transform postcondition failed.");
    }

    private static void PatchMenuVisuals(ModuleDefinition module, ModuleDefinition hooks)
    {
        TypeDefinition visuals = hooks.Types.Single(type => type.FullName == "Port.Hooks.MenuVisuals");
        // Imports a static MenuVisuals method by name into the target module so it can be used as
        // a call operand there; Single throws if the name is absent or ambiguous.
        MethodReference Target(string name) => module.ImportReference(visuals.Methods.Single(method => method.Name == name && method.IsStatic));
        // The draw method is chosen by its metadata token, not by its name.
        MethodDefinition itemDraw = module.Types.Single(type => type.FullName == "ZombiesWP7.menu.MenuItem").Methods.Single(method => method.MetadataToken.ToInt32() == 0x06000103);
        foreach (int offset in new[] { 199, 371 })
        {
            // Both offsets are read from the original layout; the lookup at 371 relies on offsets
            // still matching after the insertion made at 199.
            Instruction anchor = itemDraw.Body.Instructions.SingleOrDefault(item => item.Offset == offset);
            // The anchor must be a four-float Color constructor directly followed by ldc.i4.2;
            // this check runs before anything is inserted at that site.
            if (anchor?.OpCode != OpCodes.Newobj || anchor.Operand is not MethodReference constructor || constructor.FullName != "System.Void Microsoft.Xna.Framework.Color::.ctor(System.Single,System.Single,System.Single,System.Single)" || anchor.Next?.OpCode != OpCodes.Ldc_I4_2)
                throw new PreparationException($"Menu item focus color anchor differs at IL_{offset:x4}.");
            ILProcessor il = itemDraw.Body.GetILProcessor();
            // The second InsertAfter targets anchor.Next, which is now this ldarg.0, so the final
            // order is newobj Color, ldarg.0, call Highlight, ldc.i4.2: the hook receives the new
            // Color and the instance, and its result stands in for the Color.
            il.InsertAfter(anchor, il.Create(OpCodes.Ldarg_0));
            il.InsertAfter(anchor.Next, il.Create(OpCodes.Call, Target("Highlight")));
        }
    }

    private static void PatchOtherFlashing(ModuleDefinition module, ModuleDefinition hooks)
    {
        TypeDefinition visuals = hooks.Types.Single(type => type.FullName == "Port.Hooks.MenuVisuals");
        foreach ((string typeName, string name, int[] offsets, string hookName) in FlashColors)
        {
            // The overload is picked by name plus having an instruction at the entry's first
            // offset; Single throws if none or several match.
            MethodDefinition method = module.Types.Single(type => type.FullName == typeName).Methods.Single(candidate => candidate.Name == name && candidate.Body.Instructions.Any(i => i.Offset == offsets[0]));
            MethodReference hook = module.ImportReference(visuals.Methods.Single(candidate => candidate.Name == hookName));
            ILProcessor il = method.Body.GetILProcessor();
            foreach (int offset in offsets)
            {
                Instruction? anchor = method.Body.Instructions.SingleOrDefault(item => item.Offset == offset);
                if (anchor?.OpCode != OpCodes.Newobj || anchor.Operand is not MethodReference c || c.FullName != "System.Void Microsoft.Xna.Framework.Color::.ctor(System.Single,System.Single,System.Single,System.Single)")
                    throw new PreparationException($"Flashing color anchor differs at {typeName}::{name} IL_{offset:x4}.");
                // Inserted directly after the Color constructor, so the hook consumes the new
                // Color and its result is used in its place.
                il.InsertAfter(anchor, il.Create(OpCodes.Call, hook));
            }
        }

        MethodDefinition mapLightText = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.map.MapMan").Methods.Single(method => method.MetadataToken.ToInt32() == 0x06000097);
        Instruction? ordinary = mapLightText.Body.Instructions.SingleOrDefault(item => item.Offset == 77);
        if (ordinary?.OpCode != OpCodes.Ldloc_0 || ordinary.Next?.OpCode != OpCodes.Ldc_I4_2)
            throw new PreparationException("Map light text color anchor differs.");
        // Placed between ldloc.0 and ldc.i4.2, so the local's value is routed through Steady
        // before the rest of the call uses it.
        mapLightText.Body.GetILProcessor().InsertAfter(ordinary, mapLightText.Body.GetILProcessor().Create(OpCodes.Call, module.ImportReference(visuals.Methods.Single(method => method.Name == "Steady"))));
        MethodDefinition painter = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.map.MapMan").Methods.Single(method => method.MetadataToken.ToInt32() == 0x06000093);
        MethodReference steadyMetal = module.ImportReference(visuals.Methods.Single(method => method.Name == "SteadyMetalBeat"));
        foreach (int offset in new[] { 1251, 1265, 1282, 1299, 1318, 1521 })
        {
            Instruction? anchor = painter.Body.Instructions.SingleOrDefault(item => item.Offset == offset);
            // Every anchor must read a BaseTimeMgr field: offsets 1318 and 1521 expect octobeat,
            // the other four expect beat.
            if (anchor?.OpCode != OpCodes.Ldfld || anchor.Operand is not FieldReference field || field.DeclaringType.FullName != "IMAK3Z0MB1EGAEM.director.BaseTimeMgr" || field.Name != (offset is 1318 or 1521 ? "octobeat" : "beat"))
                throw new PreparationException($"Metal background beat anchor differs at IL_{offset:x4}.");
            // Each beat value read is passed through SteadyMetalBeat, giving six hook calls, the
            // count VerifyOtherFlashing demands.
            painter.Body.GetILProcessor().InsertAfter(anchor, painter.Body.GetILProcessor().Create(OpCodes.Call, steadyMetal));
        }
        MethodDefinition character = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.Text").Methods.Single(method => method.MetadataToken.ToInt32() == 0x060002F8);
        // The hook targets the seventh parameter by position, so the parameter count and that
        // parameter's name are checked first.
        if (character.Parameters.Count != 7 || character.Parameters[6].Name != "flashChar")
            throw new PreparationException("Flashing text character signature differs.");
        Instruction first = character.Body.Instructions.First();
        ILProcessor bodyIl = character.Body.GetILProcessor();
        ParameterDefinition flashParameter = character.Parameters[6];
        // These three instructions run at entry: load flashChar, pass it to FlashCharacter, store
        // the result back, so the whole original body sees the replaced value.
        bodyIl.InsertBefore(first, bodyIl.Create(OpCodes.Ldarg_S, flashParameter));
        bodyIl.InsertBefore(first, bodyIl.Create(OpCodes.Call, module.ImportReference(visuals.Methods.Single(method => method.Name == "FlashCharacter"))));
        bodyIl.InsertBefore(first, bodyIl.Create(OpCodes.Starg_S, flashParameter));
    }

    private static void VerifyOtherFlashing(ModuleDefinition module)
    {
        if (module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.map.MapMan").Methods.Single(method => method.MetadataToken.ToInt32() == 0x06000097).Body.Instructions.Count(item => item.Operand is MethodReference method && method.DeclaringType.FullName == "Port.Hooks.MenuVisuals" && method.Name == "Steady") != 1)
            throw new PreparationException("Reduced flashing map text hook failed.");
        if (module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.map.MapMan").Methods.Single(method => method.MetadataToken.ToInt32() == 0x06000093).Body.Instructions.Count(item => item.Operand is MethodReference method && method.DeclaringType.FullName == "Port.Hooks.MenuVisuals" && method.Name == "SteadyMetalBeat") != 6)
            throw new PreparationException("Reduced flashing Metal background hook failed.");
        // Counts are summed over every overload sharing the name, since the patch does not record
        // which overload it edited; the total must equal the entry's offset count.
        foreach ((string typeName, string name, int[] offsets, string hookName) in FlashColors)
        {
            MethodDefinition[] methods = module.Types.Single(type => type.FullName == typeName).Methods.Where(method => method.Name == name && method.HasBody).ToArray();
            if (methods.Sum(method => method.Body.Instructions.Count(item => item.Operand is MethodReference candidate && candidate.DeclaringType.FullName == "Port.Hooks.MenuVisuals" && candidate.Name == hookName)) != offsets.Length)
                throw new PreparationException($"Reduced flashing hook failed for {typeName}::{name}.");
        }
        if (module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.Text").Methods.Single(method => method.MetadataToken.ToInt32() == 0x060002F8).Body.Instructions.Count(item => item.Operand is MethodReference method && method.DeclaringType.FullName == "Port.Hooks.MenuVisuals" && method.Name == "FlashCharacter") != 1)
            throw new PreparationException("Reduced flashing text character hook failed.");
    }

    private static void PatchReducedFlashing(ModuleDefinition module, ModuleDefinition hooks)
    {
        MethodDefinition method = module.Types.Single(type => type.FullName == "Viking_x86.vikinggame.world.WorldTools").Methods.Single(method => method.Name == "DrawLightRow" && method.Parameters.Count == 3 && method.Parameters[1].ParameterType.FullName == "System.Int32");
        Instruction first = method.Body.Instructions.First();
        MethodDefinition hook = hooks.Types.Single(type => type.FullName == "Port.Hooks.DesktopDisplay").Methods.Single(method => method.Name == "SteadyLightRow" && method.Parameters.Count == 1);
        ILProcessor il = method.Body.GetILProcessor();
        // At entry the value in argument slot 2 is passed to SteadyLightRow and the result
        // overwrites the Int32 parameter, so the original body reads only the adjusted value.
        il.InsertBefore(first, il.Create(OpCodes.Ldarg_2));
        il.InsertBefore(first, il.Create(OpCodes.Call, module.ImportReference(hook)));
        il.InsertBefore(first, il.Create(OpCodes.Starg_S, method.Parameters[1]));
    }

    private static void VerifyReducedFlashing(ModuleDefinition module)
    {
        // Exactly one SteadyLightRow call is required; a second run of the patch would insert
        // another and fail here.
        if (module.Types.Single(type => type.FullName == "Viking_x86.vikinggame.world.WorldTools").Methods.Single(method => method.Name == "DrawLightRow" && method.Parameters.Count == 3).Body.Instructions.Count(item => item.Operand is MethodReference method && method.DeclaringType.FullName == "Port.Hooks.DesktopDisplay" && method.Name == "SteadyLightRow") != 1)
            throw new PreparationException("Reduced flashing light-row hook postcondition failed.");
    }
}
