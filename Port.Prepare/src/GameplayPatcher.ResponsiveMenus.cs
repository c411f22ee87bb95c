/*
 * Rewrites the game module's IL with Mono.Cecil so menu layout, mode-select positions,
 * endless-mode culling, camera zoom and a scene carousel pass fixed values through static hooks on
 * Port.Hooks.DesktopDisplay, taken from a separate hooks module. Each patch finds its anchor
 * instruction by IL offset or by the member it references, and checks the opcode and operand. Any
 * mismatch throws PreparationException instead of patching an unexpected instruction. Hooks are
 * either inserted after an anchor, so they take the value it pushed, or put in place of a
 * constructor or call, so they take its arguments. VerifyResponsiveMenus then checks the exact
 * number of hook call sites in each method.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Port.Prepare;

public static partial class GameplayPatcher
{
    /// <summary>
    /// Applies every insertion in one pass: the hooks module supplies the DesktopDisplay type, and
    /// each hook method is imported into the game module so the rewritten IL can call it.
    /// </summary>
    private static void PatchResponsiveMenus(ModuleDefinition module, ModuleDefinition hooks)
    {
        var display = hooks.Types.Single(type => type.FullName == "Port.Hooks.DesktopDisplay");
        // Single throws if DesktopDisplay has no method or several overloads with the given name,
        // so each hook name must be unique there.
        MethodReference Target(string name) => module.ImportReference(display.Methods.Single(method => method.Name == name));

        var menuDraw = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.menu.MenuLevel")
            .Methods.Single(method => method.Name == "Draw");
        var menuDrawIl = menuDraw.Body.GetILProcessor();
        // Each entry is an IL offset in MenuLevel.Draw, the float constant expected there and the
        // hook that gets it. The call is placed right after the ldc.r4, so the constant becomes
        // the hook's argument instead of being used directly.
        foreach (var (offset, expected, hook) in new[]
        {
            (18,  50f, "MenuTitleY"),
            (304, 18f, "MenuInfoSpacing"),
            (299, 45f, "MenuInfoOffset"),
        })
        {
            var anchor = menuDraw.Body.Instructions.Single(item => item.Offset == offset);
            // Checking both the opcode and the constant stops preparation on a differently
            // compiled assembly instead of inserting a call at an unrelated instruction.
            if (anchor.OpCode != OpCodes.Ldc_R4 || !Equals(anchor.Operand, expected)) throw new PreparationException("Responsive menu anchor differs.");
            // For these two hooks the level instance (argument 0) is pushed after the constant, so
            // the hook receives (constant, this). Moving anchor to the ldarg keeps the call after
            // it.
            if (hook is "MenuInfoSpacing" or "MenuTitleY")
            {
                var loadLevel = Instruction.Create(OpCodes.Ldarg_0);
                menuDrawIl.InsertAfter(anchor, loadLevel);
                anchor = loadLevel;
            }
            menuDrawIl.InsertAfter(anchor, Instruction.Create(OpCodes.Call, Target(hook)));
        }

        // MenuItem.Update loads the constant 275 at two offsets, and each load is passed through
        // MenuItemBottom.
        var menuUpdate = module.Types.Single(type => type.FullName == "ZombiesWP7.menu.MenuItem")
            .Methods.Single(method => method.Name == "Update");
        foreach (var offset in new[] { 88, 101 })
        {
            var anchor = menuUpdate.Body.Instructions.Single(item => item.Offset == offset);
            if (anchor.OpCode != OpCodes.Ldc_R4 || !Equals(anchor.Operand, 275f)) throw new PreparationException("Responsive menu animation clamp differs.");
            menuUpdate.Body.GetILProcessor().InsertAfter(anchor, Instruction.Create(OpCodes.Call, Target("MenuItemBottom")));
        }

        // The layout method is MenuLevel.Update, reached through Draw's declaring type.
        var layout = menuDraw.DeclaringType.Methods.Single(method => method.Name == "Update");
        // ToArray copies the matches before the loop inserts instructions, so the instruction list
        // isn't enumerated while it changes. Exactly two scrollMax loads are required.
        var scrollAnchors = layout.Body.Instructions.Where(item => item.OpCode == OpCodes.Ldfld && item.Operand is FieldReference field && field.Name == "scrollMax").ToArray();
        if (scrollAnchors.Length != 2) throw new PreparationException("Responsive scroll anchors differ.");
        foreach (var anchor in scrollAnchors)
        {
            // After each scrollMax load the instance is pushed and MenuScrollLimit is called, so
            // it gets the loaded value and this.
            var loadLevel = Instruction.Create(OpCodes.Ldarg_0);
            layout.Body.GetILProcessor().InsertAfter(anchor, loadLevel);
            layout.Body.GetILProcessor().InsertAfter(loadLevel, Instruction.Create(OpCodes.Call, Target("MenuScrollLimit")));
        }
        // Both inserts go before the original first instruction, giving ldarg.0, call
        // LayoutMenuLevel, then the unchanged body, so the hook runs on entry with the level
        // instance.
        var layoutAnchor = layout.Body.Instructions.First();
        layout.Body.GetILProcessor().InsertBefore(layoutAnchor, Instruction.Create(OpCodes.Ldarg_0));
        layout.Body.GetILProcessor().InsertBefore(layoutAnchor, Instruction.Create(OpCodes.Call, Target("LayoutMenuLevel")));

        // Prefixes Draw with a guard. DrawPortraitAchievements gets this and the first argument. A
        // zero result branches to the original first instruction, and any other result returns at
        // once, skipping the rest of Draw.
        var titleDrawAnchor = menuDraw.Body.Instructions.First();
        menuDrawIl.InsertBefore(titleDrawAnchor, Instruction.Create(OpCodes.Ldarg_0));
        menuDrawIl.InsertBefore(titleDrawAnchor, Instruction.Create(OpCodes.Ldarg_1));
        menuDrawIl.InsertBefore(titleDrawAnchor, Instruction.Create(OpCodes.Call, Target("DrawPortraitAchievements")));
        menuDrawIl.InsertBefore(titleDrawAnchor, Instruction.Create(OpCodes.Brfalse, titleDrawAnchor));
        menuDrawIl.InsertBefore(titleDrawAnchor, Instruction.Create(OpCodes.Ret));

        var modeDraw = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.menu.Menu")
            .Methods.Single(method => method.Name == "Draw");
        // Each anchor is a new Vector2(x, y) in Menu.Draw. Turning newobj into call keeps the two
        // floats already on the stack as the hook's arguments and leaves branch targets at that
        // instruction valid. Offset 768 goes to ModeStartPosition and the other five go to
        // ModeTitlePosition, matching the counts checked in VerifyResponsiveMenus.
        foreach (var offset in new[] { 169, 281, 388, 500, 607, 768 })
        {
            var anchor = modeDraw.Body.Instructions.Single(item => item.Offset == offset);
            if (anchor.OpCode != OpCodes.Newobj || anchor.Operand is not MethodReference { FullName: "System.Void Microsoft.Xna.Framework.Vector2::.ctor(System.Single,System.Single)" }) throw new PreparationException("Portrait mode title anchor differs.");
            anchor.OpCode = OpCodes.Call;
            anchor.Operand = Target(offset == 768 ? "ModeStartPosition" : "ModeTitlePosition");
        }

        var endlessUpdate = module.Types.Single(type => type.FullName == "Viking_x86.zomb1es.endless.EndlessUpdate")
            .Methods.Single(method => method.Name == "UpdateDrawableRect");

        // The anchor must build a Vector2 from 800 then 480, the operands of the two instructions
        // before it. EndlessViewSize replaces the constructor and receives those same two values.
        var viewport = endlessUpdate.Body.Instructions.Single(item => item.Offset == 259);
        if (viewport.OpCode != OpCodes.Newobj || viewport.Operand is not MethodReference { FullName: "System.Void Microsoft.Xna.Framework.Vector2::.ctor(System.Single,System.Single)" } || !Equals(viewport.Previous.Operand, 480f) || !Equals(viewport.Previous.Previous.Operand, 800f)) throw new PreparationException("Endless culling viewport anchor differs.");
        viewport.OpCode = OpCodes.Call;
        viewport.Operand = Target("EndlessViewSize");

        // Both GetRealLoc calls keep their opcode and arguments. Only the target changes, so
        // EndlessCullWorld receives the same Vector2 and float.
        var getRealLoc = endlessUpdate.Body.Instructions.Where(item => item.Operand is MethodReference { FullName: "Microsoft.Xna.Framework.Vector2 IMAK3Z0MB1EGAEM.ScrollMan::GetRealLoc(Microsoft.Xna.Framework.Vector2,System.Single)" }).ToArray();
        if (getRealLoc.Length != 2) throw new PreparationException("Endless culling world anchors differ.");
        foreach (var anchor in getRealLoc) anchor.Operand = Target("EndlessCullWorld");

        var vikingUpdate = module.Types.Single(type => type.FullName == "Viking_x86.VikingGame").Methods.Single(method => method.Name == "Update");
        // Offsets 424 and 396 must both load the static VScroll.zoom. zoomField keeps that
        // reference so the load can be emitted again below.
        var zoomLoad = vikingUpdate.Body.Instructions.Single(item => item.Offset == 424);
        var normalisedZoom = vikingUpdate.Body.Instructions.Single(item => item.Offset == 396);
        if (zoomLoad.OpCode != OpCodes.Ldsfld || zoomLoad.Operand is not FieldReference { FullName: "System.Single Viking_x86.VScroll::zoom" } zoomField ||
            normalisedZoom.OpCode != OpCodes.Ldsfld || normalisedZoom.Operand is not FieldReference { FullName: "System.Single Viking_x86.VScroll::zoom" }) throw new PreparationException("Viking portrait camera anchors differ.");
        var il = vikingUpdate.Body.GetILProcessor();
        // The zoom loaded at 396 is passed through VikingLandscapeZoom.
        il.InsertAfter(normalisedZoom, Instruction.Create(OpCodes.Call, Target("VikingLandscapeZoom")));
        // The load at 424 becomes ldloc.2, call VikingPortraitZoom, stloc.2, ldsfld zoom. Local 2
        // is replaced by the hook's result, then zoom is pushed as before, so the stack after the
        // sequence matches the original. Rewriting the anchor in place means a branch to that
        // instruction also runs the local update.
        zoomLoad.OpCode = OpCodes.Ldloc_2;
        zoomLoad.Operand = null;
        var portraitZoom = Instruction.Create(OpCodes.Call, Target("VikingPortraitZoom"));
        var storePortraitZoom = Instruction.Create(OpCodes.Stloc_2);
        il.InsertAfter(zoomLoad, portraitZoom);
        il.InsertAfter(portraitZoom, storePortraitZoom);
        il.InsertAfter(storePortraitZoom, Instruction.Create(OpCodes.Ldsfld, zoomField));

        var scene = module.Types.Single(type => type.FullName == "SceneEdit.scene.SceneMgr").Methods.Single(method => method.Name == "DrawLayers");
        il = scene.Body.GetILProcessor();
        // At both offsets a multiply follows a VIEWSCALE load. The same field is loaded again
        // after the product, and CenterCarousel is called with the product and the scale.
        foreach (var offset in new[] { 1379, 1462 })
        {
            var anchor = scene.Body.Instructions.Single(item => item.Offset == offset);
            if (anchor.OpCode != OpCodes.Call || anchor.Operand is not MethodReference { Name: "op_Multiply" } || anchor.Previous.Operand is not FieldReference { Name: "VIEWSCALE" }) throw new PreparationException("Responsive carousel anchor differs.");
            var loadScale = Instruction.Create(OpCodes.Ldsfld, (FieldReference)anchor.Previous.Operand);
            il.InsertAfter(anchor, loadScale);
            il.InsertAfter(loadScale, Instruction.Create(OpCodes.Call, Target("CenterCarousel")));
        }
    }

    /// <summary>
    /// Each row names a method, a hook and how many instructions there reference that hook on
    /// DesktopDisplay. The count must match exactly, so both a missing patch and extra copies of a
    /// hook call throw PreparationException naming the hook.
    /// </summary>
    private static void VerifyResponsiveMenus(ModuleDefinition module)
    {
        foreach (var (type, method, hook, expected) in new[]
        {
            ("IMAK3Z0MB1EGAEM.menu.MenuLevel", "Draw", "MenuTitleY", 1),
            ("IMAK3Z0MB1EGAEM.menu.MenuLevel", "Draw", "DrawPortraitAchievements", 1),
            ("IMAK3Z0MB1EGAEM.menu.MenuLevel", "Draw", "MenuInfoOffset", 1),
            ("IMAK3Z0MB1EGAEM.menu.MenuLevel", "Update", "LayoutMenuLevel", 1),
            ("IMAK3Z0MB1EGAEM.menu.Menu", "Draw", "ModeTitlePosition", 5),
            ("IMAK3Z0MB1EGAEM.menu.Menu", "Draw", "ModeStartPosition", 1),
            ("Viking_x86.zomb1es.endless.EndlessUpdate", "UpdateDrawableRect", "EndlessViewSize", 1),
            ("Viking_x86.zomb1es.endless.EndlessUpdate", "UpdateDrawableRect", "EndlessCullWorld", 2),
            ("Viking_x86.VikingGame", "Update", "VikingPortraitZoom", 1),
            ("Viking_x86.VikingGame", "Update", "VikingLandscapeZoom", 1),
            ("ZombiesWP7.menu.MenuItem", "Update", "MenuItemBottom", 2),
            ("IMAK3Z0MB1EGAEM.menu.MenuLevel", "Update", "MenuScrollLimit", 2),
            ("IMAK3Z0MB1EGAEM.menu.MenuLevel", "Draw", "MenuInfoSpacing", 1),
            ("SceneEdit.scene.SceneMgr", "DrawLayers", "CenterCarousel", 2),
        })
        {
            // Lookups use Single, so a missing or overloaded type or method throws
            // InvalidOperationException rather than PreparationException.
            var count = module.Types.Single(candidate => candidate.FullName == type).Methods.Single(candidate => candidate.Name == method)
                .Body.Instructions.Count(item => item.Operand is MethodReference { DeclaringType.FullName: "Port.Hooks.DesktopDisplay" } target && target.Name == hook);
            if (count != expected) throw new PreparationException($"Responsive menu postcondition failed: {hook}");
        }
    }
}
