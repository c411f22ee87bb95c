/*
 * Rewrites the game's compiled IL with Mono.Cecil so that display-related code calls static
 * methods on Port.Hooks.DesktopDisplay, which is looked up in the separate hooks module.
 * PatchDisplay finds each target method by metadata token or by name and signature. It checks the
 * instructions it will touch and then either turns an existing instruction into a hook call or
 * adds a guarded hook call in front of the method body. VerifyDisplay is meant to run after
 * PatchDisplay: it finds the same methods again by name and counts the hook references.
 * PatchSpriteBatches redirects SpriteBatch.Begin calls to static hook overloads. Any mismatch
 * throws PreparationException.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Port.Prepare;

/// <summary>Rewrites display calls onto window/resolution-owned hooks.</summary>
public static partial class GameplayPatcher
{
  /// <summary>
  /// The ordering of the edits below does not matter, but each anchor check must pass before its
  /// method is changed.
  /// </summary>
  private static void PatchDisplay(ModuleDefinition module, ModuleDefinition hooks)
  {
    var display = hooks.Types.Single(type => type.FullName == "Port.Hooks.DesktopDisplay");
    // Imports the one static hook with this name and parameter count into the game module; Single
    // throws if there are none or several.
    MethodReference Target(string name, int arguments) => module.ImportReference(display.Methods.Single(method =>
      method.Name == name && method.IsStatic && method.Parameters.Count == arguments));
    var draw = module.Types.Single(type => type.FullName == "ZombiesWP7.Game1").Methods
      .Single(method => method.MetadataToken.ToInt32() == 0x060000CF);
    // Offsets come from the body as it was loaded, so both anchors are found before any insertion;
    // SingleOrDefault plus the null-conditional checks below turn a missing offset into the
    // exception.
    var clear = draw.Body.Instructions.SingleOrDefault(item => item.Offset == 45);
    var present = draw.Body.Instructions.SingleOrDefault(item => item.Offset == 636);
    if (!(clear?.OpCode == OpCodes.Ldarg_0 && present?.OpCode == OpCodes.Ldarg_0
      && present.Next?.OpCode == OpCodes.Ldarg_1
      && present.Next.Next?.Operand is MethodReference { FullName: "System.Void Microsoft.Xna.Framework.Game::Draw(Microsoft.Xna.Framework.GameTime)" }))
      throw new PreparationException("Original display draw anchors differ.");
    var il = draw.Body.GetILProcessor();
    // The existing Instruction object is reused, so any branch that targeted the ldarg.0 now lands
    // on the BeginFrame call. The ldarg.0 is inserted again right after it, so the stack the next
    // instruction sees is unchanged.
    clear.OpCode = OpCodes.Call;
    clear.Operand = Target("BeginFrame", 0);
    il.InsertAfter(clear, il.Create(OpCodes.Ldarg_0));
    // The result runs call EndFrame; ldarg.0; ldarg.1; call Game.Draw, so EndFrame runs just
    // before the base Draw.
    present.OpCode = OpCodes.Call;
    present.Operand = Target("EndFrame", 0);
    il.InsertAfter(present, il.Create(OpCodes.Ldarg_0));

    var mapOverlay = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.map.MapMan").Methods
      .Single(method => method.Name == "DrawClassicMapOverlay" && method.Parameters.Count == 1);
    // Exactly two float 800 constants are expected. The first feeds a ble.un comparison and the
    // second is stored into Vector2.X. Each one becomes a parameterless call, so the hook must
    // return a float for the stack to stay valid.
    var sideStarts = mapOverlay.Body.Instructions
      .Where(item => item.OpCode == OpCodes.Ldc_R4 && item.Operand is float x && x == 800f)
      .ToArray();
    if (sideStarts.Length != 2
      || (sideStarts[0].Next?.OpCode != OpCodes.Ble_Un_S && sideStarts[0].Next?.OpCode != OpCodes.Ble_Un)
      || sideStarts[1].Next?.OpCode != OpCodes.Stfld
      || sideStarts[1].Next?.Operand is not FieldReference { FullName: "System.Single Microsoft.Xna.Framework.Vector2::X" })
      throw new PreparationException("Original Endless mask right edge differs.");
    foreach (var start in sideStarts)
    {
      start.OpCode = OpCodes.Call;
      start.Operand = Target("EndlessMaskRightEdge", 0);
    }

    // Equals on the boxed operand matches only a float 480. Unlike the right edge, only the count
    // is checked, not the following instruction.
    var maskBottoms = mapOverlay.Body.Instructions
      .Where(item => item.OpCode == OpCodes.Ldc_R4 && Equals(item.Operand, 480f))
      .ToArray();
    if (maskBottoms.Length != 2)
      throw new PreparationException("Original Endless mask bottom edge differs.");
    foreach (var bottom in maskBottoms)
    {
      bottom.OpCode = OpCodes.Call;
      bottom.Operand = Target("EndlessMaskBottomEdge", 0);
    }

    // The first instruction must be ldarg.1 and the only parameter a string. The prologue inserted
    // below passes this and that string to the hook.
    var settingsClick = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.menu.Settings").Methods
      .Single(method => method.MetadataToken.ToInt32() == 0x060002C4);
    var settingsClickAnchor = settingsClick.Body.Instructions.First();
    if (settingsClickAnchor.OpCode != OpCodes.Ldarg_1 || settingsClick.Parameters.Count != 1
      || settingsClick.Parameters[0].ParameterType.FullName != "System.String")
      throw new PreparationException("Original Settings.Click anchor differs.");
    il = settingsClick.Body.GetILProcessor();
    // The prologue is ldarg.0; ldarg.1; call; brfalse anchor; ret. If the hook returns true the
    // method returns at once. If it returns false, control falls into the unchanged body.
    il.InsertBefore(settingsClickAnchor, il.Create(OpCodes.Ldarg_0));
    il.InsertBefore(settingsClickAnchor, il.Create(OpCodes.Ldarg_1));
    il.InsertBefore(settingsClickAnchor, il.Create(OpCodes.Call, Target("HandleSettingsClick", 2)));
    il.InsertBefore(settingsClickAnchor, il.Create(OpCodes.Brfalse, settingsClickAnchor));
    il.InsertBefore(settingsClickAnchor, il.Create(OpCodes.Ret));

    var settingsCancel = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.menu.Settings").Methods
      .Single(method => method.MetadataToken.ToInt32() == 0x060002C5);
    var settingsCancelAnchor = settingsCancel.Body.Instructions.First();
    // The same early-exit prologue as Click, but the hook gets only this. The anchor check
    // requires a leading ldsfld and no parameters.
    if (settingsCancelAnchor.OpCode != OpCodes.Ldsfld || settingsCancel.Parameters.Count != 0)
      throw new PreparationException("Original Settings.Cancel anchor differs.");
    il = settingsCancel.Body.GetILProcessor();
    il.InsertBefore(settingsCancelAnchor, il.Create(OpCodes.Ldarg_0));
    il.InsertBefore(settingsCancelAnchor, il.Create(OpCodes.Call, Target("HandleSettingsCancel", 1)));
    il.InsertBefore(settingsCancelAnchor, il.Create(OpCodes.Brfalse, settingsCancelAnchor));
    il.InsertBefore(settingsCancelAnchor, il.Create(OpCodes.Ret));

    var menuItem = module.Types.Single(type => type.FullName == "ZombiesWP7.menu.MenuItem").Methods
      .Single(method => method.Name == "TryClick" && method.Parameters.Count == 2);
    // The signature is checked because the prologue returns false (ldc.i4.0; ret), which is valid
    // only for a bool-returning method.
    if (menuItem.ReturnType.FullName != "System.Boolean"
      || menuItem.Parameters[0].ParameterType.FullName != "Microsoft.Xna.Framework.Vector2"
      || menuItem.Parameters[1].ParameterType.FullName != "IMAK3Z0MB1EGAEM.menu.MenuLevel")
      throw new PreparationException("Original MenuItem.TryClick signature differs.");
    var menuClickAnchor = menuItem.Body.Instructions.First();
    il = menuItem.Body.GetILProcessor();
    // If IsStaticPlayerNameLabel(this) is true, TryClick returns false without running its body;
    // otherwise it continues at the first existing instruction.
    il.InsertBefore(menuClickAnchor, il.Create(OpCodes.Ldarg_0));
    il.InsertBefore(menuClickAnchor, il.Create(OpCodes.Call, Target("IsStaticPlayerNameLabel", 1)));
    il.InsertBefore(menuClickAnchor, il.Create(OpCodes.Brfalse, menuClickAnchor));
    il.InsertBefore(menuClickAnchor, il.Create(OpCodes.Ldc_I4_0));
    il.InsertBefore(menuClickAnchor, il.Create(OpCodes.Ret));
  }

  /// <summary>
  /// Looks methods up by name, so Single also fails if a type has more than one Draw, Click or
  /// Cancel.
  /// </summary>
  private static void VerifyDisplay(ModuleDefinition module)
  {
    var draw = module.Types.Single(type => type.FullName == "ZombiesWP7.Game1").Methods
      .Single(method => method.Name == "Draw");
    var settingsClick = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.menu.Settings").Methods
      .Single(method => method.Name == "Click");
    var settingsCancel = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.menu.Settings").Methods
      .Single(method => method.Name == "Cancel");
    // Each of BeginFrame and EndFrame must be referenced exactly once in Draw.
    foreach (var name in new[] { "BeginFrame", "EndFrame" })
      if (draw.Body.Instructions.Count(item => item.Operand is MethodReference method
        && method.DeclaringType.FullName == "Port.Hooks.DesktopDisplay" && method.Name == name) != 1)
        throw new PreparationException($"Display {name} postcondition failed.");
    var mapOverlay = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.map.MapMan").Methods
      .Single(method => method.Name == "DrawClassicMapOverlay" && method.Parameters.Count == 1);
    // Requires both right-edge hook calls and no remaining float 800 constant anywhere in the
    // method.
    if (mapOverlay.Body.Instructions.Count(item => item.Operand is MethodReference method
      && method.DeclaringType.FullName == "Port.Hooks.DesktopDisplay"
      && method.Name == "EndlessMaskRightEdge") != 2
      || mapOverlay.Body.Instructions.Any(item => item.OpCode == OpCodes.Ldc_R4
      && item.Operand is float x && x == 800f))
      throw new PreparationException("Endless mask right edge postcondition failed.");
    // The same rule for the bottom edge: two hook calls and no float 480 left.
    if (mapOverlay.Body.Instructions.Count(item => item.Operand is MethodReference method
      && method.DeclaringType.FullName == "Port.Hooks.DesktopDisplay"
      && method.Name == "EndlessMaskBottomEdge") != 2
      || mapOverlay.Body.Instructions.Any(item => item.OpCode == OpCodes.Ldc_R4
      && Equals(item.Operand, 480f)))
      throw new PreparationException("Endless mask bottom edge postcondition failed.");
    if (settingsClick.Body.Instructions.Count(item => item.Operand is MethodReference method
      && method.DeclaringType.FullName == "Port.Hooks.DesktopDisplay" && method.Name == "HandleSettingsClick") != 1)
      throw new PreparationException("Settings display entry postcondition failed.");
    if (settingsCancel.Body.Instructions.Count(item => item.Operand is MethodReference method
      && method.DeclaringType.FullName == "Port.Hooks.DesktopDisplay" && method.Name == "HandleSettingsCancel") != 1)
      throw new PreparationException("Settings display cancel postcondition failed.");
    var menuItem = module.Types.Single(type => type.FullName == "ZombiesWP7.menu.MenuItem").Methods
      .Single(method => method.Name == "TryClick" && method.Parameters.Count == 2);
    // TryClick must reference the label hook exactly once.
    if (menuItem.Body.Instructions.Count(item => item.Operand is MethodReference method
      && method.DeclaringType.FullName == "Port.Hooks.DesktopDisplay"
      && method.Name == "IsStaticPlayerNameLabel") != 1)
      throw new PreparationException("Static player name label postcondition failed.");
  }

  /// <summary>
  /// Visits every method with a body in the types AllTypes yields from the module.
  /// </summary>
  private static void PatchSpriteBatches(ModuleDefinition module, ModuleDefinition hooks)
  {
    var display = hooks.Types.Single(type => type.FullName == "Port.Hooks.DesktopDisplay");
    var patched = 0;
    foreach (var method in AllTypes(module.Types).SelectMany(type => type.Methods)
      .Where(method => method.HasBody))
      foreach (var instruction in method.Body.Instructions)
      {
        // Only callvirt to SpriteBatch.Begin is rewritten; a plain call opcode to Begin is left as
        // it is.
        if (instruction.OpCode != OpCodes.Callvirt || instruction.Operand is not MethodReference call
          || call.DeclaringType.FullName != "Microsoft.Xna.Framework.Graphics.SpriteBatch"
          || call.Name != "Begin")
          continue;
        // The receiver already on the stack becomes the first argument of a static call. So the
        // hook must take SpriteBatch first and then the same parameter types in order. For
        // example, Begin(SpriteSortMode, BlendState) with 2 parameters needs a static
        // Begin(SpriteBatch, SpriteSortMode, BlendState) with 3.
        var replacement = display.Methods.SingleOrDefault(candidate =>
          candidate.Name == "Begin" && candidate.IsStatic
          && candidate.Parameters.Count == call.Parameters.Count + 1
          && candidate.Parameters[0].ParameterType.FullName == call.DeclaringType.FullName
          && candidate.Parameters.Skip(1).Select(parameter => parameter.ParameterType.FullName)
            .SequenceEqual(call.Parameters.Select(parameter => parameter.ParameterType.FullName)));
        // An overload with no matching hook stops preparation instead of being left unpatched.
        // SingleOrDefault also throws if two hooks match.
        if (replacement is null)
          throw new PreparationException($"Unsupported SpriteBatch.Begin signature: {call.FullName}");
        instruction.OpCode = OpCodes.Call;
        instruction.Operand = module.ImportReference(replacement);
        patched++;
      }
    // Finding no Begin call at all is treated as a failure.
    if (patched == 0)
      throw new PreparationException("No game SpriteBatch.Begin calls were patched.");
  }
}
