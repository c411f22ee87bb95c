/*
 * Rewrites a game module with Mono.Cecil so that texture loads, sprite draws and one music-state
 * read go through static methods in the hooks module. PatchAssetDraw swaps call operands in every
 * method body, and VerifyAssetDraw rescans for the resulting call counts. PatchMusicCompletion
 * replaces a single MediaPlayer state read inside Music.Update, and VerifyMusicCompletion checks
 * the exact instruction sequence it produced. Each patch throws PreparationException as soon as
 * the code it expects differs, so a mismatched module is never half-accepted silently.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Port.Prepare;

public static partial class GameplayPatcher
{
  // Redirect every phone art call to Port.Hooks.AssetDraw.
  private static void PatchAssetDraw(ModuleDefinition module, ModuleDefinition hooks)
  {
    // Single throws unless exactly one type matches.
    TypeDefinition assetDraw = hooks.Types.Single(type => type.FullName == "Port.Hooks.AssetDraw");
    MethodReference loadTexture = module.ImportReference(assetDraw.Methods.Single(method => method.Name == "LoadTexture"));
    // Only static Draw overloads are candidates, because the instance receiver on the stack
    // becomes their first argument.
    MethodDefinition[] drawWrappers = assetDraw.Methods.Where(method => method.Name == "Draw" && method.IsStatic).ToArray();
    int loads = 0;
    int draws = 0;
    // AllTypes presumably includes nested types; only methods with IL bodies can hold call
    // instructions.
    IEnumerable<MethodDefinition> methods = AllTypes(module.Types).SelectMany(type => type.Methods).Where(method => method.HasBody);
    foreach (MethodDefinition method in methods)
    {
      foreach (Instruction instruction in method.Body.Instructions)
      {
        // Instructions without a method operand, and non-call opcodes such as ldftn, are skipped
        // here.
        if (instruction.Operand is not MethodReference target) { continue; }
        if (instruction.OpCode != OpCodes.Call && instruction.OpCode != OpCodes.Callvirt) { continue; }

        // ContentManager.Load<Texture2D>(path) -> AssetDraw.LoadTexture(contentManager, path)
        if (target.DeclaringType.FullName == "Microsoft.Xna.Framework.Content.ContentManager"
            && target.Name == "Load" && target is GenericInstanceMethod generic
            && generic.GenericArguments.Count == 1
            && generic.GenericArguments[0].FullName == "Microsoft.Xna.Framework.Graphics.Texture2D"
            && target.Parameters.Count == 1 && target.Parameters[0].ParameterType.FullName == "System.String")
        {
          // Callvirt becomes Call because the target is static; the ContentManager and path
          // already on the stack become LoadTexture's two arguments.
          instruction.OpCode = OpCodes.Call;
          instruction.Operand = loadTexture;
          loads++;
          continue;
        }

        // SpriteBatch.Draw -> AssetDraw.Draw (exact SpriteBatch wrapper)
        if (target.DeclaringType.FullName == "Microsoft.Xna.Framework.Graphics.SpriteBatch"
            && target.Name == "Draw")
        {
          // A wrapper matches when it takes the SpriteBatch followed by the original parameter
          // types. For example, Draw(Texture2D, Vector2, Color) maps to Draw(SpriteBatch,
          // Texture2D, Vector2, Color). SingleOrDefault throws if two wrappers match.
          MethodDefinition wrapper = drawWrappers.SingleOrDefault(candidate =>
            candidate.Parameters.Count == target.Parameters.Count + 1
            && candidate.Parameters[0].ParameterType.FullName == target.DeclaringType.FullName
            && candidate.Parameters.Skip(1).Select(p => p.ParameterType.FullName).SequenceEqual(
              target.Parameters.Select(p => p.ParameterType.FullName)));
          // Every SpriteBatch.Draw overload in use needs a wrapper; one unmatched call aborts the
          // whole preparation.
          if (wrapper == null)
          {
            throw new PreparationException($"No art draw wrapper for {target.FullName} in {method.FullName}.");
          }
          instruction.OpCode = OpCodes.Call;
          instruction.Operand = module.ImportReference(wrapper);
          draws++;
        }
      }
    }
    // The totals must equal fixed expected counts, so any change in the number of load or draw
    // sites is rejected.
    if (loads != AssetLoadCallCount || draws != AssetDrawCallCount)
    {
      throw new PreparationException($"Phone art call coverage changed: loads={loads} draws={draws}.");
    }
    Console.WriteLine($"ART_PATCH loads={loads} draws={draws}");
  }

  private static void VerifyAssetDraw(ModuleDefinition module)
  {
    // Collects every method operand in all bodies, not only those of call instructions.
    MethodReference[] calls = AllTypes(module.Types).SelectMany(type => type.Methods).Where(method => method.HasBody)
      .SelectMany(method => method.Body.Instructions).Where(item => item.Operand is MethodReference)
      .Select(item => (MethodReference)item.Operand).ToArray();
    int loadCount = calls.Count(method => method.DeclaringType.FullName == "Port.Hooks.AssetDraw" && method.Name == "LoadTexture");
    int drawCount = calls.Count(method => method.DeclaringType.FullName == "Port.Hooks.AssetDraw" && method.Name == "Draw");
    // Any remaining direct SpriteBatch.Draw of any overload fails the check, even one whose name
    // and types match no wrapper.
    bool directSpriteDrawArt = calls.Any(method => method.DeclaringType.FullName == "Microsoft.Xna.Framework.Graphics.SpriteBatch" && method.Name == "Draw");
    bool directContentLoadArt = calls.Any(method =>
      method.DeclaringType.FullName == "Microsoft.Xna.Framework.Content.ContentManager" && method.Name == "Load"
      && method is GenericInstanceMethod generic && generic.GenericArguments.Count == 1
      && generic.GenericArguments[0].FullName == "Microsoft.Xna.Framework.Graphics.Texture2D");
    if (loadCount != AssetLoadCallCount || drawCount != AssetDrawCallCount || directSpriteDrawArt || directContentLoadArt)
    {
      throw new PreparationException($"Art draw hook postcondition failed: loads={loadCount} draws={drawCount}.");
    }
  }

  private static void PatchMusicCompletion(ModuleDefinition module, ModuleDefinition hooks)
  {
    MethodDefinition update = module.Types
      .Single(type => type.FullName == "IMAK3Z0MB1EGAEM.audio.Music")
      .Methods.Single(method => method.Name == "Update" && method.Parameters.Count == 1);
    // Single requires exactly one get_State reference in Update.
    Instruction anchor = update.Body.Instructions.Single(instruction =>
      instruction.Operand is MethodReference method
      && method.DeclaringType.FullName == "Microsoft.Xna.Framework.Media.MediaPlayer"
      && method.Name == "get_State");
    // The method token, the IL offset and the opcode must all match exact values before anything
    // is edited.
    if (update.MetadataToken.ToInt32() != 0x0600_0318 || anchor.Offset != 35 || anchor.OpCode != OpCodes.Call)
    {
      throw new PreparationException("Music completion state anchor differs.");
    }
    MethodReference bridge = module.ImportReference(hooks.Types
      .Single(type => type.FullName == "Port.Hooks.MusicPlayback")
      .Methods.Single(method => method.Name == "GetState" && method.IsStatic && method.Parameters.Count == 1));
    // The existing instruction object is mutated rather than replaced, so branch targets that
    // reference it stay valid. Together with the inserted instructions it pushes bank, then song,
    // takes bank[song] with ldelem.ref, and passes that element to GetState. This leaves one value
    // on the stack, as get_State did.
    anchor.OpCode = OpCodes.Ldsfld;
    anchor.Operand = update.DeclaringType.Fields.Single(field => field.Name == "bank");
    ILProcessor processor = update.Body.GetILProcessor();
    Instruction song = Instruction.Create(OpCodes.Ldsfld, update.DeclaringType.Fields.Single(field => field.Name == "song"));
    Instruction element = Instruction.Create(OpCodes.Ldelem_Ref);
    processor.InsertAfter(anchor, song);
    processor.InsertAfter(song, element);
    processor.InsertAfter(element, Instruction.Create(OpCodes.Call, bridge));
  }

  private static void VerifyMusicCompletion(ModuleDefinition module)
  {
    // Locates the rewritten instruction by its offset of 35, then walks the three instructions
    // that follow it.
    Instruction anchor = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.audio.Music")
      .Methods.Single(method => method.Name == "Update" && method.Parameters.Count == 1)
      .Body.Instructions.Single(instruction => instruction.Offset == 35);
    // Each link in the ldsfld bank, ldsfld song, ldelem.ref, call GetState chain is checked in
    // order; any mismatch fails.
    if (anchor.OpCode != OpCodes.Ldsfld || anchor.Operand is not FieldReference bank || bank.Name != "bank"
      || anchor.Next.OpCode != OpCodes.Ldsfld || anchor.Next.Operand is not FieldReference song || song.Name != "song"
      || anchor.Next.Next.OpCode != OpCodes.Ldelem_Ref || anchor.Next.Next.Next.OpCode != OpCodes.Call
      || anchor.Next.Next.Next.Operand is not MethodReference bridge || bridge.DeclaringType.FullName != "Port.Hooks.MusicPlayback"
      || bridge.Name != "GetState")
    {
      throw new PreparationException("Music completion postcondition failed.");
    }
  }
}
