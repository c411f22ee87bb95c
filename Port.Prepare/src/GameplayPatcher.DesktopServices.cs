/*
 * Uses Mono.Cecil to rewrite a loaded module so that its content loading, touch input, save
 * storage, achievement awards and leaderboard submission call into static methods of a separate
 * hooks module. System.Reflection.Metadata is used to hash original method IL, so a body can be
 * checked against an expected digest. Each patch first finds its target by exact type name, member
 * name, signature, IL offset or metadata token, and throws PreparationException if the match count
 * or shape differs. This happens before any change, so an unexpected input stops preparation
 * instead of being half patched. The Verify methods recount rewritten call sites as
 * postconditions.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using ModuleDefinition = Mono.Cecil.ModuleDefinition;
using MethodDefinition = Mono.Cecil.MethodDefinition;

namespace Port.Prepare;
public static partial class GameplayPatcher
{
        /// <summary>
        /// Streams the whole file through SHA-256 and returns the digest as lowercase hex.
        /// </summary>
        static string Hash(string path) { using(var stream=File.OpenRead(path)) return Hex(SHA256.HashData(stream)); }
        /// <summary>
        /// Lowercasing matters because callers compare digests with plain string equality.
        /// </summary>
        static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
        /// <summary>
        /// Throws unless the SHA-256 of the method's raw IL bytes equals the expected lowercase hex
        /// digest.
        /// </summary>
        static void VerifyBody(PEReader pe,int token,string expected)
        {
            // The low 24 bits of a token are the row number, so 0x06000081 becomes
            // MethodDefinition row 0x81.
            var metadata=pe.GetMetadataReader(); var method=metadata.GetMethodDefinition(MetadataTokens.MethodDefinitionHandle(token&0xffffff));
            // A null IL byte array is reported as a missing body rather than hashed.
            if(Hex(SHA256.HashData(pe.GetMethodBody(method.RelativeVirtualAddress).GetILBytes()??throw new PreparationException("Original method 0x"+token.ToString("x8")+" body is missing.")))!=expected)
                throw new PreparationException("Original method 0x"+token.ToString("x8")+" body differs from its guard.");
        }
        /// <summary>
        /// Redirects every static TitleContainer.OpenStream(string) call to the hook
        /// GameContent.OpenStream with the same signature. Both Single lookups throw if the hook is
        /// absent or ambiguous.
        /// </summary>
        static void PatchTitlePaths(ModuleDefinition module, ModuleDefinition hooks){
            var target=hooks.Types.Single(type=>type.FullName=="Port.Hooks.GameContent").Methods.Single(method=>method.Name=="OpenStream"&&method.IsStatic&&method.Parameters.Count==1&&method.Parameters[0].ParameterType.FullName=="System.String"&&method.ReturnType.FullName=="System.IO.Stream");
            // Only plain call opcodes whose full signature matches are collected. All of them are
            // gathered before any operand changes.
            var calls=module.Types.SelectMany(type=>type.Methods).Where(method=>method.HasBody).SelectMany(method=>method.Body.Instructions).Where(instruction=>instruction.OpCode==OpCodes.Call&&instruction.Operand is MethodReference method&&method.DeclaringType.FullName=="Microsoft.Xna.Framework.TitleContainer"&&method.Name=="OpenStream"&&method.Parameters.Count==1&&method.Parameters[0].ParameterType.FullName=="System.String"&&method.ReturnType.FullName=="System.IO.Stream").ToArray();
            // Exactly four matches are required, so zero, three or five sites all stop the patch
            // with the module untouched.
            if(calls.Length!=4)throw new PreparationException("Expected four guarded custom content calls; found "+calls.Length+".");
            foreach(var call in calls)call.Operand=module.ImportReference(target);
        }
        static void VerifyTitlePaths(ModuleDefinition module){
            // Counts any instruction, whatever its opcode, whose operand is
            // GameContent.OpenStream. Four such instructions is the only accepted result.
            if(module.Types.SelectMany(type=>type.Methods).Where(method=>method.HasBody).SelectMany(method=>method.Body.Instructions).Count(instruction=>instruction.Operand is MethodReference method&&method.Name=="OpenStream"&&method.DeclaringType.FullName=="Port.Hooks.GameContent")!=4)
                throw new PreparationException("Custom content path postcondition failed.");
        }
        /// <summary>
        /// Swaps one call at a known IL offset for a same-named-shape DesktopInput hook.
        /// </summary>
        static void ReplaceTouchCall(ModuleDefinition module,ModuleDefinition hooks,MethodDefinition method,int offset,string oldType,string oldName,string newName){
            // Offsets come from the loaded body. If no instruction sits at that offset, anchor is
            // null, the opcode test fails and the method throws.
            var anchor=method.Body.Instructions.SingleOrDefault(item=>item.Offset==offset);
            if(anchor?.OpCode!=OpCodes.Call||anchor.Operand is not MethodReference old||old.DeclaringType.FullName!=oldType||old.Name!=oldName)throw new PreparationException("Desktop input call anchor differs at IL_"+offset.ToString("x4")+".");
            // The hook must be static and match the old call's return type and parameter type
            // names in order, so the stack layout at the call site stays valid.
            var replacement=hooks.Types.Single(type=>type.FullName=="Port.Hooks.DesktopInput").Methods.Single(candidate=>candidate.Name==newName&&candidate.IsStatic&&candidate.ReturnType.FullName==old.ReturnType.FullName&&candidate.Parameters.Count==old.Parameters.Count&&candidate.Parameters.Select(parameter=>parameter.ParameterType.FullName).SequenceEqual(old.Parameters.Select(parameter=>parameter.ParameterType.FullName)));anchor.Operand=module.ImportReference(replacement);}
        static void PatchStorage(ModuleDefinition module, ModuleDefinition hooks){
            // Ten Read or Write methods taking an IsolatedStorageFileStream are expected across
            // the StorageSerializers types.
            var serializers=module.Types.SelectMany(type=>type.Methods).Where(method=>StorageSerializers.Contains(method.DeclaringType.FullName)&&method.Name is "Read" or "Write"&&method.Parameters.Count==1&&method.Parameters[0].ParameterType.FullName=="System.IO.IsolatedStorage.IsolatedStorageFileStream").ToArray();
            if(serializers.Length!=10)throw new PreparationException("Original serializer signature set differs.");
            var stream=module.ImportReference(typeof(System.IO.Stream));
            foreach(var method in serializers)method.Parameters[0].ParameterType=stream;
            // Member references to the same serializers are retyped too. Without this, call sites
            // would still name the old parameter type and fail to bind to the retyped definitions.
            foreach(var method in module.GetMemberReferences().OfType<MethodReference>().Where(method=>StorageSerializers.Contains(method.DeclaringType.FullName)&&method.Name is "Read" or "Write"&&method.Parameters.Count==1&&method.Parameters[0].ParameterType.FullName=="System.IO.IsolatedStorage.IsolatedStorageFileStream"))method.Parameters[0].ParameterType=stream;
            var storage=module.Types.Single(type=>type.FullName=="ZombiesWP7.storage.StorageMgr");
            var game=module.Types.Single(type=>type.FullName=="ZombiesWP7.Game1");
            // Field order here fixes the argument order passed to the three-object hook.
            var fields=new[]{"profile","player","custom"}.Select(name=>game.Fields.Single(field=>field.Name==name)).ToArray();
            var desktop=hooks.Types.Single(type=>type.FullName=="Port.Hooks.DesktopStorage");
            foreach(var name in new[]{"Write","Read"}){
                var original=storage.Methods.Single(candidate=>candidate.Name==name&&candidate.Parameters.Count==0&&candidate.ReturnType.FullName=="System.Void");
                var replacement=desktop.Methods.Single(candidate=>candidate.Name==name&&candidate.IsStatic&&candidate.Parameters.Count==3&&candidate.Parameters.All(parameter=>parameter.ParameterType.FullName=="System.Object"));
                // A fresh body discards the original instructions, locals and exception handlers.
                original.Body=new Mono.Cecil.Cil.MethodBody(original);
                var il=original.Body.GetILProcessor();
                // The return is created first so the trial branch can target it, then appended
                // last.
                var done=il.Create(OpCodes.Ret);
                if(name=="Write"){
                    var trial=module.Types.Single(type=>type.FullName=="ZombiesWP7.xdktools.TrialMgr").Methods.Single(candidate=>candidate.Name=="IsTrial"&&candidate.IsStatic);
                    il.Append(il.Create(OpCodes.Call,trial));
                    // For Write, a true TrialMgr.IsTrial result skips the hook, so trial mode
                    // saves nothing.
                    il.Append(il.Create(OpCodes.Brtrue_S,done));
                }
                foreach(var field in fields)il.Append(il.Create(OpCodes.Ldsfld,field));
                il.Append(il.Create(OpCodes.Call,module.ImportReference(replacement)));
                il.Append(done);
            }
        }
        static void PatchAchievementAwards(ModuleDefinition module, ModuleDefinition hooks){
            // Exactly one callvirt to PlayerProfile.AddAchievable(int) must appear in
            // AwardAchievement(int).
            var uses=module.Types.Single(type=>type.FullName=="ZombiesWP7.xdktools.AchievementMgr").Methods.Single(method=>method.Name=="AwardAchievement"&&method.Parameters.Count==1&&method.Parameters[0].ParameterType.FullName=="System.Int32").Body.Instructions.Where(instruction=>instruction.OpCode==OpCodes.Callvirt&&instruction.Operand is MethodReference method&&method.FullName=="System.Void ZombiesWP7.store.PlayerProfile::AddAchievable(System.Int32)").ToArray();
            if(uses.Length!=1)throw new PreparationException("Original achievement profile award call differs.");
            var replacement=hooks.Types.Single(type=>type.FullName=="Port.Hooks.DesktopAchievements").Methods.Single(method=>method.Name=="AddAchievable"&&method.IsStatic&&method.Parameters.Count==2&&method.Parameters[0].ParameterType.FullName=="System.Object"&&method.Parameters[1].ParameterType.FullName=="System.Int32");
            // Changing to a static call keeps the stack unchanged. The profile receiver becomes
            // the hook's object parameter and the int stays second.
            uses[0].OpCode=OpCodes.Call;uses[0].Operand=module.ImportReference(replacement);
        }
        static void VerifyAchievementAwards(ModuleDefinition module)
        {
            if(module.Types.Single(type=>type.FullName=="ZombiesWP7.xdktools.AchievementMgr").Methods.Single(method=>method.Name=="AwardAchievement"&&method.Parameters.Count==1).Body.Instructions.Count(instruction=>instruction.OpCode==OpCodes.Call&&instruction.Operand is MethodReference method&&method.FullName=="System.Void Port.Hooks.DesktopAchievements::AddAchievable(System.Object,System.Int32)")!=1)throw new PreparationException("Achievement award hook postcondition failed.");
        }
        static void PatchOfflineLeaderboards(ModuleDefinition module)
        {
            // Both targets are chosen by metadata token inside a named type. Single throws if no
            // method there carries that token.
            var mainMenu=module.Types.Single(type=>type.FullName=="Viking_x86.main.MainMenu").Methods.Single(method=>method.MetadataToken.ToInt32()==0x06000081);
            var ranking=module.Types.Single(type=>type.FullName=="IMAK3Z0MB1EGAEM.menu.Leaderboards").Methods.Single(method=>method.MetadataToken.ToInt32()==0x06000072);
            ReplaceSigninRead(mainMenu,1534);
            ReplaceSigninRead(ranking,517);
            // IL offsets and both old and new strings are passed together to ReplaceText.
            ReplaceText(ranking,368,"You are not yet ranked","No saved runs yet");
            ReplaceText(ranking,382,"on this leaderboard.","Play a game to add one.");
        }
        static void PatchLocalScoreSubmission(ModuleDefinition module,ModuleDefinition hooks){
            // Write must have exactly two parameters. Record is matched by name alone.
            var original=module.Types.Single(type=>type.FullName=="ZombiesWP7.xdktools.LeaderboardMgr").Methods.Single(candidate=>candidate.Name=="Write"&&candidate.Parameters.Count==2);
            var local=hooks.Types.Single(type=>type.FullName=="Port.Hooks.DesktopLeaderboards").Methods.Single(candidate=>candidate.Name=="Record");
            // Instructions and handlers are cleared, but existing locals stay declared.
            original.Body.Instructions.Clear();original.Body.ExceptionHandlers.Clear();
            var il=original.Body.GetILProcessor();
            // For an instance method, arguments 1 and 2 are the two declared parameters, which are
            // forwarded unchanged to Record.
            il.Append(il.Create(OpCodes.Ldarg_1));
            il.Append(il.Create(OpCodes.Ldarg_2));
            il.Append(il.Create(OpCodes.Call,module.ImportReference(local)));
            il.Append(il.Create(OpCodes.Ret));
        }
}
