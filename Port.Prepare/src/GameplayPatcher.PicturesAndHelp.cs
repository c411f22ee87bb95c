/*
 * Rewrites a loaded game module with Mono.Cecil so that picture-folder loading, mapper drawing and
 * clicks, menu-item taps, custom image processing and the help screen's info text call static
 * methods of a separate hooks module, then checks the rewritten IL. Each Patch method finds its
 * target by full type name plus method name or metadata token. Where it depends on a precise IL
 * shape, it checks that shape first and throws PreparationException on any mismatch rather than
 * editing blindly. Each Verify method runs on the edited module and counts calls to the expected
 * hook, so a missing or repeated injection stops preparation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Port.Prepare;

public static partial class GameplayPatcher
{
    /// <summary>
    /// Checks that MenuItem.Draw calls MenuVisuals.Highlight exactly twice. Both fewer and more
    /// calls throw, so this also catches a Draw patched twice.
    /// </summary>
    private static void VerifyMenuVisuals(ModuleDefinition module)
    {
        var requiredHooks = new[]
        {
            ("ZombiesWP7.menu.MenuItem", "Draw", "Highlight", 2)
        };
        foreach (var (typeName, methodName, hookName, expectedCount) in requiredHooks)
        {
            // Single throws if the type or method is absent or if the name is overloaded, so a
            // changed game build fails here rather than patching the wrong method.
            var method = module.Types.Single(type => type.FullName == typeName).Methods.Single(candidate => candidate.Name == methodName);
            var actualCount = method.Body.Instructions.Count(item =>
                item.Operand is MethodReference reference &&
                reference.DeclaringType.FullName == "Port.Hooks.MenuVisuals" &&
                reference.Name == hookName);
            if (actualCount != expectedCount)
            {
                throw new PreparationException($"Menu visual hook {hookName} postcondition failed.");
            }
        }
    }


    private static void PatchPictures(ModuleDefinition module, ModuleDefinition hooks)
    {
        var pictureHooks = hooks.Types.Single(type => type.FullName == "Port.Hooks.DesktopPictures");
        // Imports the named static hook into the game module so the injected call can reference
        // it; Single rejects a missing or overloaded hook name.
        MethodReference Target(string name) => module.ImportReference(pictureHooks.Methods.Single(method => method.Name == name && method.IsStatic));
        // Picks Init by metadata token rather than by name, tying the patch to this exact module
        // build.
        var initialize = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.menu.CustomMapper")
            .Methods.Single(method => method.MetadataToken.ToInt32() == 0x060002CC);
        var anchor = initialize.Body.Instructions.First();
        // The first instruction must load the static custom field of Game1. Its FieldReference is
        // reused below so the hook receives that same CustomMgr value.
        if (anchor.OpCode != OpCodes.Ldsfld || anchor.Operand is not FieldReference custom || custom.FullName != "ZombiesWP7.custom.CustomMgr ZombiesWP7.Game1::custom")
        {
            throw new PreparationException("CustomMapper.Init picture picker anchor differs.");
        }
        var worker = initialize.Body.GetILProcessor();
        // Inserting before the anchor makes the pushed field and hook call the new start of Init,
        // so LoadRememberedFolder runs before any original code.
        worker.InsertBefore(anchor, worker.Create(OpCodes.Ldsfld, custom));
        worker.InsertBefore(anchor, worker.Create(OpCodes.Call, Target("LoadRememberedFolder")));

        var customMapper = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.menu.CustomMapper");
        var draw = customMapper.Methods.Single(method => method.Name == "Draw");
        var drawWorker = draw.Body.GetILProcessor();
        var drawFirst = draw.Body.Instructions.First();
        // Passes the mapper instance (this) to LayoutMapper ahead of the original drawing code.
        drawWorker.InsertBefore(drawFirst, drawWorker.Create(OpCodes.Ldarg_0));
        drawWorker.InsertBefore(drawFirst, drawWorker.Create(OpCodes.Call, Target("LayoutMapper")));

        var customClick = customMapper.Methods.Single(method => method.Name == "CustomClick");
        var customWorker = customClick.Body.GetILProcessor();
        var customFirst = customClick.Body.Instructions.First();
        customWorker.InsertBefore(customFirst, customWorker.Create(OpCodes.Ldarg_0));
        customWorker.InsertBefore(customFirst, customWorker.Create(OpCodes.Ldarg_1));
        customWorker.InsertBefore(customFirst, customWorker.Create(OpCodes.Call, Target("ClickMapperPicture")));
        // Uses the early-exit pattern: if ClickMapperPicture returns false, this branches to the
        // untouched original first instruction; otherwise the following ret leaves CustomClick
        // without running the original body.
        customWorker.InsertBefore(customFirst, customWorker.Create(OpCodes.Brfalse, customFirst));
        customWorker.InsertBefore(customFirst, customWorker.Create(OpCodes.Ret));

        var click = customMapper.Methods.Single(method => method.Name == "Click");
        var clickWorker = click.Body.GetILProcessor();
        var clickFirst = click.Body.Instructions.First();
        clickWorker.InsertBefore(clickFirst, clickWorker.Create(OpCodes.Ldarg_0));
        clickWorker.InsertBefore(clickFirst, clickWorker.Create(OpCodes.Ldarg_1));
        // Same pattern for Click: HandleMapperClick gets this and the first argument, and a true
        // result skips the original handler.
        clickWorker.InsertBefore(clickFirst, clickWorker.Create(OpCodes.Call, Target("HandleMapperClick")));
        clickWorker.InsertBefore(clickFirst, clickWorker.Create(OpCodes.Brfalse, clickFirst));
        clickWorker.InsertBefore(clickFirst, clickWorker.Create(OpCodes.Ret));

        var tryClick = module.Types.Single(type => type.FullName == "ZombiesWP7.menu.MenuItem").Methods.Single(method => method.Name == "TryClick");
        var tryWorker = tryClick.Body.GetILProcessor();
        var tryFirst = tryClick.Body.Instructions.First();
        tryWorker.InsertBefore(tryFirst, tryWorker.Create(OpCodes.Ldarg_0));
        tryWorker.InsertBefore(tryFirst, tryWorker.Create(OpCodes.Ldarg_1));
        tryWorker.InsertBefore(tryFirst, tryWorker.Create(OpCodes.Ldarg_2));
        // TryClickPhotoAction receives this and both arguments. On a true result the pushed 1 is
        // returned from TryClick, so the item reports a click without its own hit test running.
        tryWorker.InsertBefore(tryFirst, tryWorker.Create(OpCodes.Call, Target("TryClickPhotoAction")));
        tryWorker.InsertBefore(tryFirst, tryWorker.Create(OpCodes.Brfalse, tryFirst));
        tryWorker.InsertBefore(tryFirst, tryWorker.Create(OpCodes.Ldc_I4_1));
        tryWorker.InsertBefore(tryFirst, tryWorker.Create(OpCodes.Ret));

        var process = module.Types.Single(type => type.FullName == "ZombiesWP7.custom.CustomImg")
            .Methods.Single(method => method.Name == "Process");
        // The replacement body forwards ldarg_2 as the second parameter, so the method must have
        // exactly two parameters with a GraphicsDevice second; otherwise the forwarded types would
        // not match.
        if (process.Parameters.Count != 2 || process.Parameters[1].ParameterType.FullName != "Microsoft.Xna.Framework.Graphics.GraphicsDevice")
        {
            throw new PreparationException("Custom image processing signature differs.");
        }
        // A fresh MethodBody drops all original instructions, locals and handlers. Process becomes
        // a pure forwarder of this and its two arguments to ProcessCustomImage.
        process.Body = new MethodBody(process);
        var processWorker = process.Body.GetILProcessor();
        processWorker.Append(processWorker.Create(OpCodes.Ldarg_0));
        processWorker.Append(processWorker.Create(OpCodes.Ldarg_1));
        processWorker.Append(processWorker.Create(OpCodes.Ldarg_2));
        processWorker.Append(processWorker.Create(OpCodes.Call, Target("ProcessCustomImage")));
        processWorker.Append(processWorker.Create(OpCodes.Ret));
    }

    private static void VerifyPictures(ModuleDefinition module)
    {
        var menuItem = module.Types.Single(type => type.FullName == "ZombiesWP7.menu.MenuItem");
        var tryClick = menuItem.Methods.Single(method => method.Name == "TryClick");
        // Each picture hook must appear exactly once, so running PatchPictures twice on one module
        // fails here.
        if (tryClick.Body.Instructions.Count(item => item.Operand is MethodReference reference &&
            reference.DeclaringType.FullName == "Port.Hooks.DesktopPictures" &&
            reference.Name == "TryClickPhotoAction") != 1)
        {
            throw new PreparationException("Photo action touch target hook postcondition failed.");
        }

        var mapper = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.menu.CustomMapper");
        // Init is found by name here, while PatchPictures used the metadata token. Single
        // therefore also requires that only one method is named Init.
        var initialize = mapper.Methods.Single(method => method.Name == "Init");
        if (initialize.Body.Instructions.Count(item => item.Operand is MethodReference reference &&
            reference.DeclaringType.FullName == "Port.Hooks.DesktopPictures" &&
            reference.Name == "LoadRememberedFolder") != 1)
        {
            throw new PreparationException("Picture folder load hook postcondition failed.");
        }
        foreach (var (methodName, hookName) in new[]
        {
            ("Draw", "LayoutMapper"),
            ("CustomClick", "ClickMapperPicture"),
            ("Click", "HandleMapperClick")
        })
        {
            var method = mapper.Methods.Single(candidate => candidate.Name == methodName);
            if (method.Body.Instructions.Count(item => item.Operand is MethodReference reference &&
                reference.DeclaringType.FullName == "Port.Hooks.DesktopPictures" &&
                reference.Name == hookName) != 1)
            {
                throw new PreparationException($"Picture mapper {hookName} hook postcondition failed.");
            }
        }

        var customImage = module.Types.Single(type => type.FullName == "ZombiesWP7.custom.CustomImg");
        var process = customImage.Methods.Single(method => method.Name == "Process");
        if (process.Body.Instructions.Count(item => item.Operand is MethodReference reference &&
            reference.DeclaringType.FullName == "Port.Hooks.DesktopPictures" &&
            reference.Name == "ProcessCustomImage") != 1)
        {
            throw new PreparationException("High resolution picture processing hook postcondition failed.");
        }
    }

    private static void PatchHelpAndOptionsInfo(ModuleDefinition module, ModuleDefinition hooks)
    {
        // Finds the HelpAndOptions constructor by metadata token and reads its IL by byte offset;
        // offsets are trusted only after the guard below matches.
        var constructor = module.Types.Single(t => t.FullName == "IMAK3Z0MB1EGAEM.menu.HelpAndOptions").Methods
            .Single(method => method.MetadataToken.ToInt32() == 0x060001F9);
        var instructions = constructor.Body.Instructions;
        var ldarg = instructions.Single(item => item.Offset == 130);
        var ldcI42 = instructions.Single(item => item.Offset == 131);
        var anewarray = instructions.Single(item => item.Offset == 132);
        var stfld = instructions.Single(item => item.Offset == 165);
        // Expects ldarg.0 at 130, ldc.i4.2 at 131 and newarr StringBuilder at 132, which build a
        // two-element array, and a stfld into the infos field declared on MenuLevel at 165. The
        // version and contact literals must also sit at offsets 140 and 153, or the block is
        // rejected.
        if (ldarg.OpCode != OpCodes.Ldarg_0 || ldcI42.OpCode != OpCodes.Ldc_I4_2 || anewarray.OpCode != OpCodes.Newarr ||
            anewarray.Operand is not TypeReference stringBuilder || stringBuilder.FullName != "System.Text.StringBuilder" ||
            stfld.OpCode != OpCodes.Stfld || stfld.Operand is not FieldReference infos || infos.FullName != "System.Text.StringBuilder[] IMAK3Z0MB1EGAEM.menu.MenuLevel::infos" ||
            !instructions.Any(item => item.Offset == 140 && item.Operand is string value1 && value1 == "Version 1.0") ||
            !instructions.Any(item => item.Offset == 153 && item.Operand is string value2 && value2 == "Contact us: support@studio.example"))
        {
            throw new PreparationException("Help and Options info block differs from its guard.");
        }

        // The helper must be static, take no parameters and return StringBuilder[], so it can
        // replace the array construction and feed the existing stfld directly.
        var helper = hooks.Types.Single(type => type.FullName == "Port.Hooks.DesktopDisplay").Methods
            .Single(method => method.Name == "BuildVersionInfo" && method.IsStatic && method.Parameters.Count == 0 &&
                method.ReturnType.FullName == "System.Text.StringBuilder[]");
        // Turns the existing ldc.i4.2 into the call instead of inserting a new instruction. Any
        // branch or handler that targets this instruction object still points at valid code.
        ldcI42.OpCode = OpCodes.Call;
        ldcI42.Operand = module.ImportReference(helper);
        var worker = constructor.Body.GetILProcessor();
        // Removes everything from newarr up to but not including stfld, leaving ldarg.0, call
        // BuildVersionInfo, stfld infos. Next is read before Remove because removal unlinks the
        // instruction.
        for (var removal = anewarray; !ReferenceEquals(removal, stfld);)
        {
            var next = removal.Next;
            worker.Remove(removal);
            removal = next;
        }
    }

    private static void VerifyHelpAndOptionsInfo(ModuleDefinition module)
    {
        var constructor = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.menu.HelpAndOptions").Methods
            .Single(method => method.Name == ".ctor" && method.Parameters.Count == 0);
        var instructions = constructor.Body.Instructions;
        // Offsets are stale after editing, so this checks positions from the end: the last four
        // instructions must be ldarg.0, a call to BuildVersionInfo, stfld infos and ret. Neither
        // the version nor the contact literal may remain anywhere in the constructor.
        if (instructions[instructions.Count - 4].OpCode != OpCodes.Ldarg_0 || instructions[instructions.Count - 3].OpCode != OpCodes.Call ||
            instructions[instructions.Count - 3].Operand is not MethodReference helper || helper.DeclaringType.FullName != "Port.Hooks.DesktopDisplay" || helper.Name != "BuildVersionInfo" ||
            instructions[instructions.Count - 2].OpCode != OpCodes.Stfld || instructions[instructions.Count - 2].Operand is not FieldReference infoField || infoField.Name != "infos" ||
            instructions[instructions.Count - 1].OpCode != OpCodes.Ret ||
            instructions.Any(item => item.Operand is string text && (text == "Version 1.0" || text == "Contact us: support@studio.example")))
        {
            throw new PreparationException("Help and Options build version hook postcondition failed.");
        }
    }

    /// <summary>
    /// Yields types depth-first: each type comes before its nested types, recursing through every
    /// nesting level. The sequence is lazy, so each yielded type's NestedTypes is read only when
    /// enumeration reaches it.
    /// </summary>
    private static IEnumerable<TypeDefinition> AllTypes(IEnumerable<TypeDefinition> roots)
    {
        foreach (var type in roots)
        {
            yield return type;
            foreach (var nested in AllTypes(type.NestedTypes)) yield return nested;
        }
    }
}
