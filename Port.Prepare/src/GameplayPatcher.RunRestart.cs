/*
 * Injects IL into the game module so that starting a run, or leaving one through the end-game
 * menu, resets the static and per-game state a previous run left behind. Types and members are
 * looked up by exact name, and every lookup uses Single, so a missing or duplicated member throws.
 * Two Init methods get extra resets at their end. The zombie and viking Play methods and the menu
 * Click handler get blocks placed ahead of their original first instruction. The zombie block
 * calls the two patched Init methods, so those two patches and the zombie block work together.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Port.Prepare
{
    public static partial class GameplayPatcher
    {
        /// <summary>
        /// The module is changed in place, and the patches depend on one another: the zombie Play
        /// block calls ParticleMan.Init and MapMan.Init after those methods have been extended
        /// below.
        /// </summary>
        private static void PatchRunRestart(ModuleDefinition module)
        {
            var zombieGame = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.ZombieGame");
            var vikingGame = module.Types.Single(type => type.FullName == "Viking_x86.VikingGame");
            var timeMgr = module.Types.Single(type => type.FullName == "Viking_x86.director.TimeMgr");
            var mapMan = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.map.MapMan");
            var charMan = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.character.CharMan");
            var particleMan = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.particles.ParticleMan");
            var endlessUpdate = module.Types.Single(type => type.FullName == "Viking_x86.zomb1es.endless.EndlessUpdate");
            var zombieTimeMgr = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.director.ZombieTimeMgr");
            var vikingTimeMgr = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.director.VikingTimeMgr");
            var music = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.audio.Music");
            var endGame = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.menu.EndGameYouSure");
            var baseTimeMgr = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.director.BaseTimeMgr");
            // The parameter count picks one overload: the zombie Play that takes one argument and
            // the viking Play that takes none.
            var zombiePlay = zombieGame.Methods.Single(method => method.Name == "Play" && method.Parameters.Count == 1);
            var vikingPlay = vikingGame.Methods.Single(method => method.Name == "Play" && method.Parameters.Count == 0);
            var backClick = endGame.Methods.Single(method => method.Name == "Click" && method.Parameters.Count == 1);
            // These local lookup helpers use Single, so each one throws when the member is absent
            // or ambiguous, for example when a type has two parameterless Init methods.
            MethodDefinition Ctor(TypeDefinition type) => type.Methods.Single(method => method.IsConstructor && !method.IsStatic && method.Parameters.Count == 0);
            FieldDefinition Field(TypeDefinition type, string name) => type.Fields.Single(field => field.Name == name);
            MethodDefinition Method(TypeDefinition type, string name) => type.Methods.Single(method => method.Name == name && method.Parameters.Count == 0);
            // Anchors are checked before any IL is inserted, so an unexpected build fails with
            // PreparationException and the module is left unchanged. The check covers the two Play
            // metadata tokens and the first opcode of each method that gets new code in front.
            if (zombiePlay.MetadataToken.ToInt32() != 0x0600000D ||
                vikingPlay.MetadataToken.ToInt32() != 0x0600002F ||
                zombiePlay.Body.Instructions[0].OpCode != OpCodes.Ldc_I4_0 ||
                vikingPlay.Body.Instructions[0].OpCode != OpCodes.Ldarg_0 ||
                backClick.Body.Instructions[0].OpCode != OpCodes.Ldarg_1)
                throw new PreparationException("Run restart Play anchors differ from the supported game.");
            // The zeroing of addIdx and count goes ahead of the final instruction of Init, so it
            // runs after the existing Init body.
            var particleInit = Method(particleMan, "Init");
            var particleProcessor = particleInit.Body.GetILProcessor();
            var particleAnchor = particleInit.Body.Instructions.Last();
            particleProcessor.InsertBefore(particleAnchor, Instruction.Create(OpCodes.Ldc_I4_0));
            particleProcessor.InsertBefore(particleAnchor, Instruction.Create(OpCodes.Stsfld, Field(particleMan, "addIdx")));
            particleProcessor.InsertBefore(particleAnchor, Instruction.Create(OpCodes.Ldc_I4_0));
            particleProcessor.InsertBefore(particleAnchor, Instruction.Create(OpCodes.Stsfld, Field(particleMan, "count")));
            // frame, brite and goalBrite are reset to 0f at the end of MapMan.Init, inserted the
            // same way as the particle reset.
            var mapInit = Method(mapMan, "Init");
            var mapProcessor = mapInit.Body.GetILProcessor();
            var mapAnchor = mapInit.Body.Instructions.Last();
            foreach (var name in new[] { "frame", "brite", "goalBrite" })
            {
                mapProcessor.InsertBefore(mapAnchor, Instruction.Create(OpCodes.Ldc_R4, 0f));
                mapProcessor.InsertBefore(mapAnchor, Instruction.Create(OpCodes.Stsfld, Field(mapMan, name)));
            }
            // The two-float Vector2 constructor is taken from an instruction already in
            // ThreadedLoadEndless, so the new newobj uses a reference the module already holds.
            // Single throws unless exactly one such newobj exists there.
            var vector2Ctor = (MethodReference)zombieGame.Methods.Single(method => method.Name == "ThreadedLoadEndless").Body.Instructions.Single(instruction => instruction.OpCode == OpCodes.Newobj && instruction.Operand is MethodReference constructor && constructor.DeclaringType.FullName == "Microsoft.Xna.Framework.Vector2" && constructor.Parameters.Count == 2).Operand;
            // Instructions[0] is evaluated before Prepend runs, so the Brfalse target is the
            // original first instruction. When the argument is false, only the resets run: time,
            // slot 0 of the timeMgr array set to a new ZombieTimeMgr, CharMan.Init,
            // ParticleMan.Init, monsterCount, and MapMan.Init. When it is true, the block also
            // sets mapSize to (3686.4001, 2764.8), calls ReadMap with Content, and stores a new
            // EndlessUpdate, then falls into the original body.
            Prepend(zombiePlay,
                Instruction.Create(OpCodes.Ldc_I4_0),
                Instruction.Create(OpCodes.Stsfld, Field(timeMgr, "time")),
                Instruction.Create(OpCodes.Ldsfld, Field(timeMgr, "timeMgr")),
                Instruction.Create(OpCodes.Ldc_I4_0),
                Instruction.Create(OpCodes.Newobj, Ctor(zombieTimeMgr)),
                Instruction.Create(OpCodes.Stelem_Ref),
                Instruction.Create(OpCodes.Call, Method(charMan, "Init")),
                Instruction.Create(OpCodes.Call, particleInit),
                Instruction.Create(OpCodes.Ldc_I4_0),
                Instruction.Create(OpCodes.Stsfld, Field(charMan, "monsterCount")),
                Instruction.Create(OpCodes.Call, mapInit),
                Instruction.Create(OpCodes.Ldarg_1),
                Instruction.Create(OpCodes.Brfalse, zombiePlay.Body.Instructions[0]),
                Instruction.Create(OpCodes.Ldc_R4, 3686.4001f),
                Instruction.Create(OpCodes.Ldc_R4, 2764.8f),
                Instruction.Create(OpCodes.Newobj, vector2Ctor),
                Instruction.Create(OpCodes.Stsfld, Field(mapMan, "mapSize")),
                Instruction.Create(OpCodes.Ldarg_0),
                Instruction.Create(OpCodes.Ldfld, Field(zombieGame, "Content")),
                Instruction.Create(OpCodes.Call, mapMan.Methods.Single(method => method.Name == "ReadMap")),
                Instruction.Create(OpCodes.Newobj, Ctor(endlessUpdate)),
                Instruction.Create(OpCodes.Stsfld, Field(zombieGame, "endlessUpdate")));
            // The SpawnMgr type lives in the vikinggame namespace, unlike the types looked up at
            // the top.
            var spawnManType = module.Types.Single(type => type.FullName == "Viking_x86.vikinggame.SpawnMgr");
            // A new VikingTimeMgr goes into slot 1 of the shared timeMgr array, the zombie patch
            // uses slot 0, and the game instance gets a fresh spawnMgr and initFrame set to 1f.
            Prepend(vikingPlay,
                Instruction.Create(OpCodes.Ldsfld, Field(timeMgr, "timeMgr")),
                Instruction.Create(OpCodes.Ldc_I4_1),
                Instruction.Create(OpCodes.Newobj, Ctor(vikingTimeMgr)),
                Instruction.Create(OpCodes.Stelem_Ref),
                Instruction.Create(OpCodes.Ldarg_0),
                Instruction.Create(OpCodes.Newobj, Ctor(spawnManType)),
                Instruction.Create(OpCodes.Stfld, Field(vikingGame, "spawnMgr")),
                Instruction.Create(OpCodes.Ldarg_0),
                Instruction.Create(OpCodes.Ldc_R4, 1f),
                Instruction.Create(OpCodes.Stfld, Field(vikingGame, "initFrame")));
            // The original first instruction is captured before Prepend, so the Brfalse below
            // skips the reset and resumes at the unchanged handler body.
            var backBranch = backClick.Body.Instructions[0];
            // The string equality reference is reused from a call already in Click. First throws
            // if Click contains no such call.
            var stringEquality = backClick.Body.Instructions.Select(instruction => instruction.Operand).OfType<MethodReference>().First(method => method.FullName == "System.Boolean System.String::op_Equality(System.String,System.String)");
            // Only when the clicked argument equals the literal does the handler stop music, set
            // playMode to 0 on both timeMgr slots, and zero time. Either way, control then reaches
            // the original handler code.
            Prepend(backClick,
                Instruction.Create(OpCodes.Ldarg_1),
                Instruction.Create(OpCodes.Ldstr, "End Gam3"),
                Instruction.Create(OpCodes.Call, stringEquality),
                Instruction.Create(OpCodes.Brfalse, backBranch),
                Instruction.Create(OpCodes.Call, Method(music, "Stop")),
                Instruction.Create(OpCodes.Ldsfld, Field(timeMgr, "timeMgr")),
                Instruction.Create(OpCodes.Ldc_I4_0),
                Instruction.Create(OpCodes.Ldelem_Ref),
                Instruction.Create(OpCodes.Ldc_I4_0),
                Instruction.Create(OpCodes.Stfld, Field(baseTimeMgr, "playMode")),
                Instruction.Create(OpCodes.Ldsfld, Field(timeMgr, "timeMgr")),
                Instruction.Create(OpCodes.Ldc_I4_1),
                Instruction.Create(OpCodes.Ldelem_Ref),
                Instruction.Create(OpCodes.Ldc_I4_0),
                Instruction.Create(OpCodes.Stfld, Field(baseTimeMgr, "playMode")),
                Instruction.Create(OpCodes.Ldc_I4_0),
                Instruction.Create(OpCodes.Stsfld, Field(timeMgr, "time")));
        }
    }
}
