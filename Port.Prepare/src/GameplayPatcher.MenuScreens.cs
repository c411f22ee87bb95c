/*
 * Rewrites the IL of a game assembly's menu screens with Mono.Cecil and checks the rewritten code
 * afterwards. Each patch first locates its target by type full name plus a method metadata token
 * or name, then by an instruction offset or a constant that must occur exactly once. It checks the
 * opcode and operand found there and throws PreparationException on any mismatch, so an unexpected
 * build is refused rather than half-patched. Edits either swap an opcode or operand in place or
 * insert a call to a static method from a separate hooks module, imported into the game module
 * first. Each Verify method re-reads the patched module and enforces the expected end state.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Port.Prepare;

/// <summary>Gameplay and presentation correctness fixes applied only to named desktop build copies.</summary>
public static partial class GameplayPatcher
{
    /// <summary>
    /// Postcondition for the offline leaderboard patch: both sign-in reads must now be the constant
    /// 3, and the leaderboard method must hold the two replacement empty-list strings.
    /// </summary>
    private static void VerifyOfflineLeaderboards(ModuleDefinition module)
    {
        // Methods are picked by exact metadata token, so this check applies only to the build
        // whose tokens match these values.
        var mainMenu = module.Types.Single(type => type.FullName == "Viking_x86.main.MainMenu")
            .Methods.Single(method => method.MetadataToken.ToInt32() == 0x0600_0081);
        var leaderboards = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.menu.Leaderboards")
            .Methods.Single(method => method.MetadataToken.ToInt32() == 0x0600_0072);
        var anchors = new[]
        {
            (Method: mainMenu, Offset: 0x05fe),
            (Method: leaderboards, Offset: 0x020a),
        };
        foreach (var (method, offset) in anchors)
        {
            // Single throws if no instruction has this offset, which also rejects a different
            // build.
            var instruction = method.Body.Instructions.Single(item => item.Offset == offset);
            if (instruction.OpCode != OpCodes.Ldc_I4_3)
                throw new PreparationException("Offline leaderboard sign-in UI postcondition failed.");
        }
        var texts = new[]
        {
            (Offset: 0x0175, Text: "No saved runs yet"),
            (Offset: 0x0183, Text: "Play a game to add one."),
        };
        foreach (var (offset, text) in texts)
        {
            var instruction = leaderboards.Body.Instructions.Single(item => item.Offset == offset);
            if (instruction.Operand as string != text)
                throw new PreparationException("Offline leaderboard text postcondition failed.");
        }
    }
    /// <summary>
    /// Replaces one load of the static field ZombiesWP7.Game1::signinStatus with the constant 3, so
    /// the code that follows sees that status regardless of the field's runtime value.
    /// </summary>
    private static void ReplaceSigninRead(MethodDefinition method, int offset)
    {
        var instruction = method.Body.Instructions.SingleOrDefault(item => item.Offset == offset);
        // A null instruction (offset not found) fails the opcode test too, so one message covers
        // both a missing offset and a different field.
        if (instruction?.OpCode != OpCodes.Ldsfld ||
            instruction.Operand is not FieldReference { Name: "signinStatus", DeclaringType.FullName: "ZombiesWP7.Game1" })
            throw new PreparationException($"Leaderboard sign-in anchor differs at IL_{offset:x4}.");
        // Both opcodes push one value and pop nothing, so the stack shape and the surrounding
        // branches stay valid.
        instruction.OpCode = OpCodes.Ldc_I4_3;
        // Ldc_I4_3 carries its value in the opcode and takes no operand, so the field reference is
        // dropped.
        instruction.Operand = null!;
    }
    /// <summary>
    /// Swaps one ldstr literal, but only when the current text equals oldText exactly; otherwise it
    /// throws with the offset in hex.
    /// </summary>
    private static void ReplaceText(MethodDefinition method, int offset, string oldText, string newText)
    {
        var instruction = method.Body.Instructions.SingleOrDefault(item => item.Offset == offset);
        if (instruction?.OpCode != OpCodes.Ldstr || instruction.Operand as string != oldText)
            throw new PreparationException($"Leaderboard text anchor differs at IL_{offset:x4}.");
        instruction.Operand = newText;
    }
    private static void BrightenLockedAchievements(ModuleDefinition module)
    {
        // Both opacity constants of the completion sheet change together in the same prepared snapshot.
        var method = module.Types.Single(type => type.FullName == "ZombiesWP7.menu.MenuItem")
            .Methods.Single(item => item.MetadataToken.ToInt32() == 0x0600_0103);
        // Two offsets are patched, yet VerifyLockedAchievements expects three 0.7 constants after
        // patching.
        var offsets = new[] { 0x01ca, 0x0242 };
        foreach (var offset in offsets)
        {
            var instruction = method.Body.Instructions.SingleOrDefault(item => item.Offset == offset);
            // Float comparison is exact, so only the literal 0.4f matches; an operand that is not
            // a float also fails here.
            if (instruction?.OpCode != OpCodes.Ldc_R4 || instruction.Operand is not float value || value != 0.4f)
                throw new PreparationException($"Locked achievement opacity anchor differs at IL_{offset:x4}.");
            instruction.Operand = 0.7f;
        }
    }
    /// <summary>
    /// Shifts two layout constants by the same amount: 90 becomes 112 and 1240 becomes 1262, each
    /// 22 higher.
    /// </summary>
    private static void SpaceAchievementList(ModuleDefinition module)
    {
        var achievements = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.menu.Achievements");
        // Each constant must occur exactly once in its method, or ReplaceUniqueFloat throws before
        // changing anything.
        ReplaceUniqueFloat(achievements.Methods.Single(method => method.Name == "Update"), 90f, 112f);
        ReplaceUniqueFloat(achievements.Methods.Single(method => method.IsConstructor && !method.IsStatic), 1240f, 1262f);
    }
    private static void VerifyAchievementListSpacing(ModuleDefinition module)
    {
        var achievements = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.menu.Achievements");
        var update = achievements.Methods.Single(method => method.Name == "Update");
        var constructor = achievements.Methods.Single(method => method.IsConstructor && !method.IsStatic);
        // Any only requires the new value to be present at least once; uniqueness was already
        // enforced when it was written.
        if (!update.Body.Instructions.Any(item => item.OpCode == OpCodes.Ldc_R4 && item.Operand is float value && value == 112f) ||
            !constructor.Body.Instructions.Any(item => item.OpCode == OpCodes.Ldc_R4 && item.Operand is float value && value == 1262f))
            throw new PreparationException("Achievement list spacing postcondition failed.");
    }
    /// <summary>
    /// Guards the Credits constructor at four offsets, then inserts a hook call just before the
    /// instruction that stores the built StringBuilder array.
    /// </summary>
    private static void AddPortCredit(ModuleDefinition module, ModuleDefinition hooks)
    {
        // The attribution helper receives the completed collection and the constructor stores the returned
        // collection in place of the original one.
        var constructor = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.menu.Credits")
            .Methods.Single(method => method.MetadataToken.ToInt32() == 0x0600_0133);
        var instructions = constructor.Body.Instructions;
        var length = instructions.Single(item => item.Offset == 0x0012);
        var firstText = instructions.Single(item => item.Offset == 0x0043);
        var secondText = instructions.Single(item => item.Offset == 0x005d);
        var store = instructions.Single(item => item.Offset == 0x065c);
        // Checks the short constant 115, two known ldstr credit lines, and a stfld of
        // MenuLevel::infos that directly follows ldloc.0, so the array in local 0 is the value
        // being stored.
        if (length.OpCode != OpCodes.Ldc_I4_S || length.Operand is not sbyte value || value != 115 ||
            firstText.OpCode != OpCodes.Ldstr || firstText.Operand as string != "and Ska Studios!" ||
            secondText.OpCode != OpCodes.Ldstr || secondText.Operand as string != "Ska Studios is" ||
            store.OpCode != OpCodes.Stfld || store.Operand is not FieldReference { FullName: "System.Text.StringBuilder[] IMAK3Z0MB1EGAEM.menu.MenuLevel::infos" } ||
            store.Previous?.OpCode != OpCodes.Ldloc_0)
            throw new PreparationException("Credits insertion anchor differs from its guard.");

        // The signature is pinned to StringBuilder[] in and out so the call fits between ldloc.0
        // and stfld without changing the stack depth.
        var credit = hooks.Types.Single(type => type.FullName == "Port.Hooks.DesktopCredits")
            .Methods.Single(method => method.Name == "AddPortCredit" && method.IsStatic && method.Parameters.Count == 1 &&
                method.Parameters[0].ParameterType.FullName == "System.Text.StringBuilder[]" &&
                method.ReturnType.FullName == "System.Text.StringBuilder[]");
        // ImportReference is needed because the method lives in the hooks module; the inserted
        // call consumes the loaded array and leaves its result for stfld.
        constructor.Body.GetILProcessor().InsertBefore(store, constructor.Body.GetILProcessor().Create(
            OpCodes.Call, module.ImportReference(credit)));
    }
    /// <summary>
    /// Finds the constructor by name and empty parameter list rather than by token, so the check
    /// does not depend on the token value.
    /// </summary>
    private static void VerifyPortCredit(ModuleDefinition module)
    {
        var constructor = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.menu.Credits")
            .Methods.Single(method => method.Name == ".ctor" && method.Parameters.Count == 0);
        // Single also fails if more than one stfld to a field named infos exists.
        var store = constructor.Body.Instructions.Single(item =>
            item.OpCode == OpCodes.Stfld && item.Operand is FieldReference { Name: "infos" });
        // Requires the exact sequence ldloc.0, call DesktopCredits.AddPortCredit, stfld infos.
        if (store.Previous?.OpCode != OpCodes.Call ||
            store.Previous.Operand is not MethodReference { DeclaringType.FullName: "Port.Hooks.DesktopCredits", Name: "AddPortCredit" } ||
            store.Previous.Previous?.OpCode != OpCodes.Ldloc_0)
            throw new PreparationException("Credits insertion postcondition failed.");
    }
    /// <summary>
    /// Routes two HUD x coordinates (30 and 450) and one row x coordinate (80) through display
    /// hooks, each called right after its constant is loaded.
    /// </summary>
    private static void CenterLeaderboards(ModuleDefinition module, ModuleDefinition hooks)
    {
        var leaderboards = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.menu.Leaderboards");
        var display = hooks.Types.Single(type => type.FullName == "Port.Hooks.DesktopDisplay");
        // Hooks are chosen by name alone, so each name must be unique in DesktopDisplay or Single
        // throws.
        var hudHook = module.ImportReference(display.Methods.Single(method => method.Name == "CenterLeaderboardHudX"));
        var rowHook = module.ImportReference(display.Methods.Single(method => method.Name == "CenterLeaderboardRowX"));
        InsertAfterUniqueFloat(leaderboards.Methods.Single(method => method.Name == "InitHUDItems"), 30f, hudHook);
        InsertAfterUniqueFloat(leaderboards.Methods.Single(method => method.Name == "InitHUDItems"), 450f, hudHook);
        InsertAfterUniqueFloat(leaderboards.Methods.Single(method => method.Name == "Update"), 80f, rowHook);
    }
    /// <summary>
    /// Counts calls to each hook: two in InitHUDItems and one in Update must match the three
    /// insertions made by CenterLeaderboards.
    /// </summary>
    private static void VerifyCenteredLeaderboards(ModuleDefinition module)
    {
        var leaderboards = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.menu.Leaderboards");
        foreach (var (name, hook, expected) in new[] { ("InitHUDItems", "CenterLeaderboardHudX", 2), ("Update", "CenterLeaderboardRowX", 1) })
            if (leaderboards.Methods.Single(candidate => candidate.Name == name).Body.Instructions.Count(item =>
                item.Operand is MethodReference { DeclaringType.FullName: "Port.Hooks.DesktopDisplay" } helper && helper.Name == hook) != expected)
                throw new PreparationException($"Leaderboard {name} centering postcondition failed.");
    }
    /// <summary>
    /// The constant must be unique and followed by another ldc.r4, taken here as the x of an x, y
    /// pair.
    /// </summary>
    private static void InsertAfterUniqueFloat(MethodDefinition method, float value, MethodReference target)
    {
        var matches = method.Body.Instructions
            .Where(item => item.OpCode == OpCodes.Ldc_R4 && item.Operand is float actual && actual == value).ToArray();
        if (matches.Length != 1 || matches[0].Next?.OpCode != OpCodes.Ldc_R4)
            throw new PreparationException($"Leaderboard coordinate {value} differs in {method.FullName}.");
        // Placed after the first constant, the call takes that value from the stack and pushes its
        // result before the second constant loads; for 30f, the hook receives 30 and its return
        // replaces it.
        method.Body.GetILProcessor().InsertAfter(matches[0], method.Body.GetILProcessor().Create(OpCodes.Call, target));
    }
    private static void ReplaceUniqueFloat(MethodDefinition method, float oldValue, float newValue)
    {
        var matches = method.Body.Instructions
            .Where(item => item.OpCode == OpCodes.Ldc_R4 && item.Operand is float value && value == oldValue)
            .ToArray();
        // Zero or several matches both throw, so no edit happens when the target is ambiguous.
        if (matches.Length != 1)
            throw new PreparationException($"Expected one {oldValue} constant in {method.FullName}.");
        matches[0].Operand = newValue;
    }
    private static void VerifyLockedAchievements(ModuleDefinition module)
    {
        var displayed = module.Types.Single(type => type.FullName == "ZombiesWP7.menu.MenuItem")
            .Methods.Single(item => item.MetadataToken.ToInt32() == 0x0600_0103);
        // Exactly three 0.7 constants must sit between ldarg.2 and mul; any other count throws.
        if (displayed.Body.Instructions.Count(instruction =>
            instruction.OpCode == OpCodes.Ldc_R4 &&
            instruction.Operand is float value && value == 0.7f &&
            instruction.Previous?.OpCode == OpCodes.Ldarg_2 &&
            instruction.Next?.OpCode == OpCodes.Mul) != 3)
            throw new PreparationException("Locked achievement contrast postcondition failed.");
    }
}
