/*
 * Rewrites game IL with Mono.Cecil so that touch pads start switched off, touch and HUD positions
 * pass through safe-area hooks, and the touch overlay draws its pause control and its thumbpads
 * under separate conditions. Each Patch method first checks the instructions at fixed IL offsets
 * against expected opcodes and operands and throws PreparationException on any mismatch. Only then
 * does it edit those instructions in place or insert calls to methods imported from the hooks
 * module. Each Verify method re-reads the patched module and checks the resulting opcodes or
 * counts the hook calls.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Port.Prepare;

public static partial class GameplayPatcher {
    /// <summary>
    /// Flips the constant that the selected Settings method stores into showTouchPads from 1 to 0,
    /// so the stored default becomes false.
    /// </summary>
    private static void DisableTouchPadsByDefault(ModuleDefinition module) {
        var instruction = module.Types
            .Single(type => type.FullName == "ZombiesWP7.player.Settings")
            .Methods.Single(method => method.MetadataToken.ToInt32() == 0x0600_0251)
            .Body.Instructions
            .SingleOrDefault(item => item.Offset == 1);
        // SingleOrDefault and the null-conditional checks turn a missing offset-1 instruction into
        // this guard's PreparationException instead of a LINQ exception.
        if (instruction?.OpCode != OpCodes.Ldc_I4_1 ||
            instruction.Next?.OpCode != OpCodes.Stfld ||
            instruction.Next.Operand is not FieldReference { Name: "showTouchPads" } field ||
            field.DeclaringType.FullName != "ZombiesWP7.player.Settings") {
            throw new PreparationException("Touch pad default anchor differs from its guard.");
        }

        // Only the opcode changes; the following stfld is left as it is and now stores 0.
        instruction.OpCode = OpCodes.Ldc_I4_0;
    }

    private static void VerifyTouchPadDefault(ModuleDefinition module) {
        var instruction = module.Types
            .Single(type => type.FullName == "ZombiesWP7.player.Settings")
            .Methods.Single(method => method.MetadataToken.ToInt32() == 0x0600_0251)
            .Body.Instructions.Single(item => item.Offset == 1);
        // Unlike the patch, this uses Single, so a missing instruction throws
        // InvalidOperationException rather than PreparationException.
        if (instruction.OpCode != OpCodes.Ldc_I4_0) {
            throw new PreparationException("Touch pad default postcondition failed.");
        }
    }

    private static void PatchSafeArea(
        ModuleDefinition module,
        ModuleDefinition hooks
    ) {
        var display = hooks.Types.Single(type => type.FullName == "Port.Hooks.DesktopDisplay");
        // Every hook is imported into the game module, so the rewritten instructions reference the
        // hooks assembly.
        MethodReference Target(string name) => module.ImportReference(
            display.Methods.Single(method => method.Name == name));
        var touch = module.Types.Single(type => type.FullName == "ZombiesWP7.TouchMgr");
        var update = touch.Methods.Single(method => method.Name == "Update");
        var drawThumbpads = touch.Methods.Single(method => method.Name == "DrawThumbpads");

        // Each tuple gives a method, the IL offset of a `new Vector2(float, float)` and the hook
        // that takes its place; Update has two pause anchors.
        foreach (var (method, offset, hook) in new[] {
            (update, 82, "SafeLeftStickCenter"),
            (update, 136, "SafeRightStickCenter"),
            (update, 2_027, "SafePausePosition"),
            (update, 2_167, "SafePausePosition"),
            (drawThumbpads, 60, "SafePausePosition")
        }) {
            var instruction = method.Body.Instructions
                .Single(item => item.Offset == offset);
            // The exact constructor signature is checked, so the hook receives the same two floats
            // that were already pushed for the constructor.
            if (instruction.OpCode != OpCodes.Newobj ||
                instruction.Operand is not MethodReference
                    { FullName: "System.Void Microsoft.Xna.Framework.Vector2::.ctor(System.Single,System.Single)" }) {
                throw new PreparationException(
                    $"Safe area vector anchor differs at IL_{offset:x4}."
                );
            }

            // Newobj becomes call in place, so branches that target this instruction stay valid.
            instruction.OpCode = OpCodes.Call;
            instruction.Operand = Target(hook);
        }

        var hud = module.Types
            .Single(type => type.FullName == "IMAK3Z0MB1EGAEM.hud.HUD")
            .Methods.Single(method => method.Name == "Draw");
        // Each HUD anchor is a float literal, either 120f or -25f, that is checked by value before
        // a hook call is added directly after it.
        foreach (var (offset, original, hook) in new[] {
            (202, 120f, "SafeHudLeft"),
            (676, 120f, "SafeHudLeft"),
            (208, -25f, "SafeHudTop"),
            (682, -25f, "SafeHudTop")
        }) {
            var instruction = hud.Body.Instructions.Single(item => item.Offset == offset);
            if (instruction.OpCode != OpCodes.Ldc_R4 ||
                instruction.Operand is not float value || value != original) {
                throw new PreparationException(
                    $"Safe area HUD anchor differs at IL_{offset:x4}."
                );
            }

            // The inserted call consumes the literal and leaves its own result on the stack, so
            // 120f reaches the drawing code only as the argument to SafeHudLeft. Inserted
            // instructions keep offset 0 until the body is rewritten, so the later lookups by
            // original offset still find their anchors.
            hud.Body.GetILProcessor().InsertAfter(
                instruction,
                Instruction.Create(OpCodes.Call, Target(hook))
            );
        }

        var moonHealth = module.Types
            .Single(type => type.FullName == "Viking_x86.vikinggame.hud.VikingHUD")
            .Methods.Single(method => method.Name == "DrawMoonHealthBox");
        // Selects every read of Vector2.Y in DrawMoonHealthBox; each one gets SafeHudBottom
        // applied to the loaded value.
        var positions = moonHealth.Body.Instructions.Where(
            item => item.OpCode == OpCodes.Ldfld &&
                item.Operand is FieldReference
                    { FullName: "System.Single Microsoft.Xna.Framework.Vector2::Y" }
        ).ToArray();
        // An exact count of 6 guards against a changed method body, and VerifySafeArea expects the
        // same count.
        if (positions.Length != 6) {
            throw new PreparationException("Safe area moon health anchors differ.");
        }

        foreach (var position in positions) {
            moonHealth.Body.GetILProcessor().InsertAfter(
                position,
                Instruction.Create(OpCodes.Call, Target("SafeHudBottom"))
            );
        }
    }

    /// <summary>
    /// Counts calls to each named DesktopDisplay hook per method. The expected totals match the
    /// patch tables: Update gets SafePausePosition twice, and DrawMoonHealthBox gets SafeHudBottom
    /// six times.
    /// </summary>
    private static void VerifySafeArea(ModuleDefinition module) {
        foreach (var (type, method, hook, expected) in new[] {
            ("ZombiesWP7.TouchMgr", "Update", "SafeLeftStickCenter", 1),
            ("ZombiesWP7.TouchMgr", "Update", "SafeRightStickCenter", 1),
            ("ZombiesWP7.TouchMgr", "Update", "SafePausePosition", 2),
            ("ZombiesWP7.TouchMgr", "DrawThumbpads", "SafePausePosition", 1),
            ("IMAK3Z0MB1EGAEM.hud.HUD", "Draw", "SafeHudLeft", 2),
            ("IMAK3Z0MB1EGAEM.hud.HUD", "Draw", "SafeHudTop", 2),
            ("Viking_x86.vikinggame.hud.VikingHUD", "DrawMoonHealthBox",
                "SafeHudBottom", 6)
        }) {
            var calls = module.Types.Single(item => item.FullName == type)
                .Methods.Single(item => item.Name == method).Body.Instructions
                .Count(item => item.Operand is MethodReference
                    { DeclaringType.FullName: "Port.Hooks.DesktopDisplay" } called &&
                    called.Name == hook);
            if (calls != expected) {
                throw new PreparationException(
                    $"Safe area {type}.{method}/{hook} postcondition failed."
                );
            }
        }
    }

    private static void PatchTouchOverlays(
        ModuleDefinition module,
        ModuleDefinition hooks
    ) {
        var touch = module.Types.Single(type => type.FullName == "ZombiesWP7.TouchMgr");
        // Both methods are selected by metadata token here, while VerifyTouchOverlays finds them
        // by name.
        var drawThumbpads = touch.Methods.Single(
            method => method.MetadataToken.ToInt32() == 0x0600_0079);
        var drawThumbpad = touch.Methods.Single(
            method => method.MetadataToken.ToInt32() == 0x0600_0078);
        var input = hooks.Types.Single(type => type.FullName == "Port.Hooks.DesktopInput");
        var display = hooks.Types.Single(type => type.FullName == "Port.Hooks.DesktopDisplay");
        var shouldShow = module.ImportReference(
            input.Methods.Single(method => method.Name == "ShouldShowTouchPause"));
        var scale = module.ImportReference(
            display.Methods.Single(method => method.Name == "ScaleTouchpad"));

        var instructions = drawThumbpads.Body.Instructions;
        // Offsets refer to the unpatched body; the instructions inserted below have offset 0, so
        // later At calls still resolve the original anchors.
        Instruction At(int offset) => instructions.Single(item => item.Offset == offset);
        // The guard requires showTouchPads loaded at 10, then brtrue.s at 15 over a ret at 17. It
        // also checks the start of the pause block at 33, a DrawString at 96, and the
        // player.settings load at 101 and 106 that begins the thumbpad block.
        if (At(10).Operand is not FieldReference { Name: "showTouchPads" } showTouchPads ||
            At(15).OpCode != OpCodes.Brtrue_S ||
            At(17).OpCode != OpCodes.Ret ||
            At(33).OpCode != OpCodes.Ldarg_0 ||
            At(96).Operand is not MethodReference { Name: "DrawString" } ||
            At(101).OpCode != OpCodes.Ldsfld ||
            At(101).Operand is not FieldReference { Name: "player" } player ||
            At(106).Operand is not FieldReference { Name: "settings" } settings) {
            throw new PreparationException(
                "Touch overlay draw anchors differ from their guard."
            );
        }

        // Removing the early return lets the method continue even when showTouchPads is false.
        At(17).OpCode = OpCodes.Nop;
        var il = drawThumbpads.Body.GetILProcessor();
        var thumbpads = At(101);
        var pause = il.Create(OpCodes.Ldsfld, player);
        // If ShouldShowTouchPause returns false, control jumps over the block from 33 through the
        // DrawString to the new showTouchPads check.
        il.InsertBefore(At(33), il.Create(OpCodes.Call, shouldShow));
        il.InsertBefore(At(33), il.Create(OpCodes.Brfalse, pause));
        // Rebuilds the removed guard in front of the thumbpad block: player.settings.showTouchPads
        // is loaded again, a true value branches into the original code at 101, and a false value
        // returns. The pause block falls through into this check as well.
        il.InsertBefore(thumbpads, pause);
        il.InsertBefore(thumbpads, il.Create(OpCodes.Ldfld, settings));
        il.InsertBefore(thumbpads, il.Create(OpCodes.Ldfld, showTouchPads));
        il.InsertBefore(thumbpads, il.Create(OpCodes.Brtrue, thumbpads));
        il.InsertBefore(thumbpads, il.Create(OpCodes.Ret));

        // Each touchpad size constant is matched by value, then ScaleTouchpad is applied to it.
        // DrawThumbpad has two such constants and DrawThumbpads has one.
        foreach (var (method, offset, expected) in new[] {
            (drawThumbpad, 136, 2f),
            (drawThumbpad, 172, 5f),
            (drawThumbpads, 278, .75f)
        }) {
            var instruction = method.Body.Instructions
                .Single(item => item.Offset == offset);
            if (instruction.OpCode != OpCodes.Ldc_R4 ||
                instruction.Operand is not float value || value != expected) {
                throw new PreparationException(
                    $"Touchpad scale anchor differs at IL_{offset:x4}."
                );
            }

            method.Body.GetILProcessor().InsertAfter(
                instruction,
                method.Body.GetILProcessor().Create(OpCodes.Call, scale)
            );
        }
    }

    private static void VerifyTouchOverlays(ModuleDefinition module) {
        var touch = module.Types.Single(type => type.FullName == "ZombiesWP7.TouchMgr");
        var drawThumbpads = touch.Methods.Single(method => method.Name == "DrawThumbpads");
        var drawThumbpad = touch.Methods.Single(method => method.Name == "DrawThumbpad");
        // Checks that the ret at 17 is now a nop. It also requires exactly one
        // ShouldShowTouchPause call and one ScaleTouchpad call in DrawThumbpads, and two
        // ScaleTouchpad calls in DrawThumbpad.
        if (drawThumbpads.Body.Instructions.Single(item => item.Offset == 17).OpCode !=
                OpCodes.Nop ||
            drawThumbpads.Body.Instructions.Count(item =>
                item.Operand is MethodReference
                    { FullName: "System.Boolean Port.Hooks.DesktopInput::ShouldShowTouchPause()" }) != 1 ||
            drawThumbpads.Body.Instructions.Count(item =>
                item.Operand is MethodReference
                    { Name: "ScaleTouchpad", DeclaringType.FullName: "Port.Hooks.DesktopDisplay" }) != 1 ||
            drawThumbpad.Body.Instructions.Count(item =>
                item.Operand is MethodReference
                    { Name: "ScaleTouchpad", DeclaringType.FullName: "Port.Hooks.DesktopDisplay" }) != 2) {
            throw new PreparationException("Touch overlay postcondition failed.");
        }
    }
}
