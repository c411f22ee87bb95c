/*
 * Checks that a Cecil module's restart, end-of-run and counter-reset code has an expected IL
 * shape, and throws PreparationException when it does not. Each check looks up a type and method
 * by exact name, then inspects opcodes, field names or substrings of call names. The class also
 * declares two static tables (storage serializer type names and flash-color call sites) and a
 * helper that inserts instructions at the start of a method body.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Port.Content;

namespace Port.Prepare;

public static partial class GameplayPatcher
{
	/// <summary>
	/// Single throws InvalidOperationException, not PreparationException, when a named type or
	/// method is missing or appears more than once. Calls are matched by substring of FullName, so
	/// return types and declaring namespaces do not affect a match.
	/// </summary>
	private static void VerifyRunRestart(ModuleDefinition module)
	{
		MethodDefinition zombiePlay = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.ZombieGame").Methods.Single(method => method.Name == "Play" && method.Parameters.Count == 1);
		MethodDefinition vikingPlay = module.Types.Single(type => type.FullName == "Viking_x86.VikingGame").Methods.Single(method => method.Name == "Play" && method.Parameters.Count == 0);
		// Only the first 25 instructions are searched, so a required call placed later makes the
		// check fail.
		string[] zombiePlayCalls = zombiePlay.Body.Instructions.Take(25).Select(instruction => instruction.Operand).OfType<MethodReference>().Select(method => method.FullName).ToArray();
		string[] vikingPlayCalls = vikingPlay.Body.Instructions.Take(10).Select(instruction => instruction.Operand).OfType<MethodReference>().Select(method => method.FullName).ToArray();
		// Indices 1 and 2 of the zombie body and index 0 of the viking body are positional checks.
		// A shorter body throws ArgumentOutOfRangeException instead of failing the postcondition.
		if (zombiePlay.Body.Instructions[1].Operand is not FieldReference { Name: "time" } || zombiePlay.Body.Instructions[2].Operand is not FieldReference { Name: "timeMgr" } || !zombiePlayCalls.Any(call => call.Contains("CharMan::Init()")) || !zombiePlayCalls.Any(call => call.Contains("ParticleMan::Init()")) || !zombiePlayCalls.Any(call => call.Contains("MapMan::Init()")) || !zombiePlayCalls.Any(call => call.Contains("MapMan::ReadMap(")) || !zombiePlayCalls.Any(call => call.Contains("EndlessUpdate::.ctor()")) || vikingPlay.Body.Instructions[0].Operand is not FieldReference { Name: "timeMgr" } || !vikingPlayCalls.Any(call => call.Contains("VikingTimeMgr::.ctor()")) || !vikingPlayCalls.Any(call => call.Contains("SpawnMgr::.ctor()")))
			throw new PreparationException("Run restart postcondition failed.");
		Instruction[] endCleanup = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.menu.EndGameYouSure").Methods.Single(method => method.Name == "Click" && method.Parameters.Count == 1).Body.Instructions.Take(20).ToArray();
		// The counts must be exact: a third playMode store or a second static time store fails the
		// check just as a missing one does.
		if (!endCleanup.Any(instruction => instruction.Operand is MethodReference method && method.FullName.Contains("Music::Stop()")) || endCleanup.Count(instruction => instruction.Operand is FieldReference { Name: "playMode" } && instruction.OpCode == OpCodes.Stfld) != 2 || endCleanup.Count(instruction => instruction.Operand is FieldReference { Name: "time" } && instruction.OpCode == OpCodes.Stsfld) != 1)
			throw new PreparationException("Run end cleanup postcondition failed.");
		MethodDefinition particleInit = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.particles.ParticleMan").Methods.Single(method => method.Name == "Init");
		MethodDefinition mapInit = module.Types.Single(type => type.FullName == "IMAK3Z0MB1EGAEM.map.MapMan").Methods.Single(method => method.Name == "Init");
		// The stores are counted across the whole Init body, so for example one addIdx store and
		// one count store pass, but two addIdx stores and no count store also pass.
		if (particleInit.Body.Instructions.Count(instruction => instruction.OpCode == OpCodes.Stsfld && instruction.Operand is FieldReference { Name: "addIdx" or "count" }) != 2 || mapInit.Body.Instructions.Count(instruction => instruction.OpCode == OpCodes.Stsfld && instruction.Operand is FieldReference { Name: "frame" or "brite" or "goalBrite" }) != 3)
			throw new PreparationException("Run counters postcondition failed.");
	}
	/// <summary>
	/// Uses the default ordinal comparer, so entries match exact full type names only.
	/// </summary>
	private static readonly HashSet<string> StorageSerializers = new()
	{
		"ZombiesWP7.custom.CustomMgr",
		"ZombiesWP7.custom.CustomImg",
		"ZombiesWP7.store.PlayerProfile",
		"ZombiesWP7.player.Settings",
		"ZombiesWP7.player.Player",
	};
	/// <summary>
	/// Monster.Draw appears twice with different Overload values, so Type and Method together are
	/// not a unique key.
	/// </summary>
	private static readonly (string Type, string Method, int[] Offsets, string Overload)[] FlashColors = new[]
	{
		("IMAK3Z0MB1EGAEM.menu.Menu", "Draw", new[] { 231, 343, 450, 562, 669 }, "Steady"),
		("IMAK3Z0MB1EGAEM.particles.particles.Score", "Draw", new[] { 70 }, "Steady"),
		("Viking_x86.particles.pickups.Score", "Draw", new[] { 64 }, "Steady"),
		("IMAK3Z0MB1EGAEM.particles.particles.Dying", "Draw", new[] { 62 }, "Steady"),
		("Viking_x86.vikinggame.world.WorldTools", "DrawText", new[] { 62 }, "Steady"),
		("Viking_x86.vikinggame.world.SpaceTools", "DrawTechnoLines", new[] { 362 }, "Steady"),
		("Viking_x86.vikinggame.world.EmoTools", "DrawEmoBlast", new[] { 525 }, "Steady"),
		("IMAK3Z0MB1EGAEM.character.Monster", "Draw", new[] { 917, 1123 }, "Steady"),
		("IMAK3Z0MB1EGAEM.character.Monster", "Draw", new[] { 1441 }, "SteadySpawn"),
	};

	/// <summary>
	/// Captures the original first instruction once and inserts each new one before it, so [A, B]
	/// yields A, B, original start. A body with no instructions throws at index 0.
	/// </summary>
	internal static void Prepend(MethodDefinition method, params Instruction[] instructions)
	{
		ILProcessor il = method.Body.GetILProcessor();
		Instruction start = method.Body.Instructions[0];
		foreach (Instruction instruction in instructions) il.InsertBefore(start, instruction);
	}
}
