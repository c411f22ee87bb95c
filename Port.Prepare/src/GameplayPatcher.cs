/*
 * Declares only compile-time constants of the static partial GameplayPatcher class, so nothing
 * here runs on its own. The values are SHA-256-length hex strings, two method metadata tokens,
 * three integer counts or offsets, and a method signature string. The usings bring in Mono.Cecil
 * and its Cil namespace, System.Reflection.Metadata, cryptography and compression for the class.
 * All the constants are private by default and are usable anywhere in the class.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using System.Reflection.Metadata;
using System.Security.Cryptography;
using System.IO.Compression;

namespace Port.Prepare;

public static partial class GameplayPatcher
{
    /// <summary>
    /// Each of these strings is 64 lowercase hexadecimal characters. That is the length of a
    /// SHA-256 digest written in hex (32 bytes, two characters per byte). .NET's
    /// Convert.ToHexString produces uppercase letters. So a digest formatted that way matches these
    /// values only after lowercasing, or under a case-insensitive comparison.
    /// </summary>
    const string OriginalHash = "7b819cb562826ae4d2592ff741877e76da0e57bfbe48192aabb79319fdb36823";
    const string DebugHooksHash = "a3d593da7e7e00dba15e4b7e95053084bbcaa04ff69493b31f3ad8b150cd4afb";
    const string ReleaseHooksHash = "3f1ea01ade0989545a8bf1335ea7c3475bc3b024823545eef267306a035e3ee4";
    const string CurrentDebugHooksHash = "bb1b1d27e24a45c777536dd517ad0ff0293a5a6d497779509aacd4f408b60ddc";
    const string CurrentReleaseHooksHash = "c1381d8520fc42ec89c41a5b45ec05caed93185cf18a9f23219d45bdb31c11a6";
    const string LatestReleaseHooksHash = "bc9f9041175ca757e1285b6cd1f0244ba62f1aadc893ab5396f4a2508034e723";
    const string RestartReleaseHooksHash = "dd257b258593fbf90688246cd293886e1816bc650401f46aa58eaae1521b9af1";
    const string EdgeArtReleaseHooksHash = "3c924ed10f6a4bbfdf520366f06db470fc9886fadd9b79618da449314390024f";
    const string VersionReleaseHooksHash = "5dffb36be4520249eb8f330a6b41a69b09b982e81bc8b1bbd60bc7ef5dc25d83";
    const string CreditsScrollHooksHash = "b1f077e36eb6cad92b7ea51c955c668561cb9e45ce92f1f59a4ce77473c8f36e";
    const string PortCreditHooksHash = "18232ffefca16d60f25252ec1456ff59120209ee8908084ca97a98466a038973";
    const string PictureButtonHooksHash = "2082c82f97da16019bf715a2b8fce8852c916d458cece54a9e223356b0c816a9";
    const string InstallerFoldersHooksHash = "cb8f71229484884eb4100d9056b8ef1a705df35e0439d0fdaa43d5314e337149";
    const string DocumentsSavesHooksHash = "d19ee6e0a935b7cf5c923217063bced1668747bf2967be5f00e93f032f7e201a";
    const string CenteredPicturesHooksHash = "2c2492eb771da5e9f5f28c15175dd4d37bb4e0fd1dc0d14cd5831c226e616071";
    const string ReducedFlashFocusHooksHash = "c5cfccbb70dd61e038207ca039eced399621a9c12bd32f167c923d9b8a4b578f";
    const string CreatorQualityHooksHash = "5418daaabbebe5089d525d5a000927dc4d83f23e231691e9af14a9fa0d5628ca";
    const string ResolutionHooksHash = "ec882ec8281665391fe3bd4d44aceaa11f11b5e693957ffbcb80836cb3b30771";
    const string RowNavigationHooksHash = "90e53a6843ac9682512d80c15ca86fc72b38329c00febb80c0933497941c9b4b";
    const string InlineResolutionHooksHash = "c2414dc0ee553fdd4ab96e7bca9d62bba1f73b30ba86c0dac6390c1540725e90";
    const string SessionHooksHash = "3329508664cfe110ffc9c8a6592d725858a70790bef6702e18aace4ddddf8558";
    const string UpdatedReleaseHooksHash = "1d84608b436404417714882d71a980bed96bc545db43dfcbf172c9408ced2f3b";
    const string PlatformHooksHash = "1ca2a59f90b038a6f7224d2035950f96355237ef5974391dec883a3b411766d5";
    const string ExplicitContentHooksHash = "efc4505bc00c0415870e35ebf77694383793db4b9b9a71ee389f2b6c63dd9670";
    const string ImportDebugHooksHash = "558b926b836122109a5f36ae020669569fd7be56afa54aad0d678ca376e475a4";
    const string ImportReleaseHooksHash = "8a83d8c6621a1a11d469e132873af193fbdb3d5931852eadb0fea0176f230916";
    const string LinuxPhotoDebugHooksHash = "38f61787a774640940a9793709af84faddef4a9554c041e15a79155500272521";
    const string LinuxPhotoReleaseHooksHash = "870a15e0d0f121ad4531ee395bb60064467eed457c0f947ae7294d9fca98b692";
    const string CurrentLinuxHooksHash = "9a6f65bae8b7f1e9e0a4bdb415b04e0853f27c683ea9f257be0da079598da0c3";
    const string CurrentSourceHooksHash = "72ce58e5a072e56e08761b611afbc521d3ab088f613bf8a4f2f756e0e562d3f2";
    const string CurrentMacHooksHash = "1ac4c50b915e56ff58a47943feabb5a4e59a6e6d894e30dc4620531aac91bcb5";
    const string StableMacHooksHash = "4bc50ba5f9456fe7948fc68cf4eb6c9970a27edb3c64508cea7103cb87a3239a";
    const string MobileSettingsHooksHash = "705c719202c5d431527ea50381b37e5fffab95135a64e6dc7a45a751e83717f5";
    const string VibrationHooksHash = "4ace25ae9aef68413321a0fed550d8180eed3b3b7894d00bb8fe250c4dcb9ab0";
    const string MobileBackAreaHooksHash = "8b69a4f95be49f8a277358e138502784af531322ded6b8baa514223d0433e7c3";
    const string NameInputHooksHash = "4c7e115c39836d943e615a4873344473ab60d52de52d4ebcc9b5bf46feffe0de";
    const string TouchBackHooksHash = "bc620bd6ce7237549164b1059d40ed1fb6bdcda33b3960dd1b135a7ba1eb4761";
    const string MacHooksHash = "377391ef67c65c17b4d1b741f84cc63bd219e896811429abbbadd454d1ce768d";
    /// <summary>
    /// From here the hash constants carry names of single methods or bodies rather than hook sets.
    /// They keep the same 64-character lowercase hex form, so the comparison rule stated above
    /// applies to them unchanged.
    /// </summary>
    const string OriginalMethodBodyHash = "54407b733f8c2d7cdc67534f66899e99191731e2e0beeed8481bc673ff54f425";
    const string TouchBodyHash = "5d5aea53560307207b175bab14d39138756165598972d7604491f4cd44d7bfc6";
    const string StorageWriteHash = "887e2f79ecea6543a5ba56aecd08b4c6c82dcda8b790ee81a3e8e5a568249433";
    const string StorageReadHash = "22a81b5a27a6ae99a20b31601d17b87e6fed1c576da135ea43065e0927de6d01";
    const string MainMenuUpdateHash = "98bef27d1b1ed69161d3bc16472a891174b87f023e936b929e7d5ec7b19fd0b2";
    const string LeaderboardsUpdateHash = "5b5d6dcc387237ee80f60ec5e599714c31c4a6b877ecd0b4e1ab6138d3df2a19";
    const string MenuItemDrawHash = "f72bc14c85ee9de04d11c79cb67437d6d77fcf857ac560f8581e0f7a402fb550";
    const string PlayerSettingsCtorHash = "87b74f99337495a86a9b364e8005b62b386334765edce14db0cf606714e66b3e";
    const string GameDrawHash = "9a07780c3bcab593902543edd0b930e4920c380ba40f03d9f77bf6c609700680";
    const string SettingsClickHash = "562c747623dfa56402f3b050d2d113fb7092e50fb23aa43c9e59978be5a7ebca";
    const string SettingsCancelHash = "f9603f155bd0fa415014acf3d4f0fb7960ade1f793ccc1ea7060968645d162bd";
    const string CustomMapperInitHash = "e810e1fbeb78b8cb9446befd86cb35dbb680eafd86ba622a7c8402c5f2849683";
    const string HelpAndOptionsCtorHash = "43f6813612389d29eb7452179c2e01f10f06c73307142ba0e7f29a0730c1abf5";
    const string ZombiePlayHash = "d0177b7359c8ade10af5385212220c7445c69442e39b5dd83a38f86a92090e60";
    const string VikingPlayHash = "eb57c16e78c4c7e00a6b42d688ca93f171d03458ef52691ecc147008f899067e";
    const string MapInitHash = "7ebf709bfc179137a64d31f9352ef699431a9cc641120a6e2020b25e1ca1989f";
    const string ParticleInitHash = "7d93b83ca79874f59fdbcc044e5f3b38409179463404e57b098da5517dcd0803";
    const string MobileAssetMenuHooksHash = "a669120f444a65a44cb0ec9d5feb4030c05c0369e2d14aa37e2cf63fc07bcbcf";
    const string ResponsiveReviewHooksHash = "5fe33fd200f7a8d94cf78576ea01fa5b184c15e0a02fa58292237b8ec4dd1bd4";
    const string MobileDrawableHooksHash = "47aec61ecdf74b2909bd1c19f1636a29ee5a7462b1e33b5c1ccd45c44a182bb5";
    const string PortraitHooksHash = "c741f7fa26fe91b37050fc81291892747567f7fd36710548d6b73dd459006349";
    const string SafeAreaHooksHash = "29e3f3888917bb57a8d7baea4419d67867068934e04eacaf944947be2e3c62c8";
    const string MusicPlaybackHooksHash = "c7ae632d8ed2a850fd107edc9e3e4d5f28f24772e6a60c9cdd0e637b4a744bd6";
    const string MobileCreatorPhotosHooksHash = "da0bf99530264e977306efa6c7f98ed25ff636ef494c18167b9cca90cff45074";
    const string CreatorDragHooksHash = "ef73261f8d1af52e2a68f22ae9535e1759b88168520a519607f7185a2fa0841b";
    const string ReimportAssetsHooksHash = "2344975a7675ab606bc3dd4dd8beb47e78f4965cac05faf7370e5fdc1dbdb1aa";
    const string AudioConverterWindowsHooksHash = "19f4bda9c47e87303fc2c7a3822287df8ea703ec6c9679c6326b4a2c254e87cf";
    const string MobileDisplayModeHooksHash = "105b5a8643ac9396e700e6f0031d9d5ef6ee8d1416ed240f38d9536860d8b5fd";
    const string Release110MacHooksHash = "3e93e15ed0fc50580a387065f82fe36250226db21a654ad544d0d05be75b63bd";
    const string Release110WindowsHooksHash = "94c36216dfeaba4eef27ecf753404db92766dca77a75215004ffa2e1284bc01a";
    /// <summary>
    /// This is the last hash constant. It keeps the same lowercase 64-character format as all the
    /// others.
    /// </summary>
    const string MusicUpdateHash = "5110787c8a586cec1eabe884d5f54e2ca9bfacae4092bcd92a5b36688e1065bc";
    /// <summary>
    /// A metadata token's top byte names an ECMA-335 table, and its low 24 bits give a one-based
    /// row in that table. Here 0x06 is the MethodDef table and 0x000152 is row 338. The token is
    /// valid only for that exact metadata layout: adding or reordering method definitions in the
    /// target module moves rows and leaves this value pointing elsewhere.
    /// </summary>
    const int MethodToken = 0x06000152;
    /// <summary>
    /// This is the same MethodDef table, 0x06, at row 0x7A, which is 122. It carries the same
    /// layout dependence as the token above.
    /// </summary>
    const int TouchMethodToken = 0x0600007A;
    /// <summary>
    /// These are plain int constants. A const is substituted into each use when the code is
    /// compiled, so changing one takes effect only after a rebuild of the code that reads it.
    /// </summary>
    const int CallOffset = 21;
    const int AssetLoadCallCount = 63;
    const int AssetDrawCallCount = 170;
    /// <summary>
    /// The text opens with MethodToken written as eight hex digits with a 0x prefix. It then
    /// follows Mono.Cecil's FullName layout: return type, a space, the declaring type's full name,
    /// "::", the method name, and parameter types separated by commas with no spaces. The leading
    /// token must be kept equal to MethodToken; changing one without the other leaves them
    /// describing different methods.
    /// </summary>
    const string MethodSignature = "0x06000152 System.Void ZombiesWP7.custom.CustomMgr::Init(Microsoft.Xna.Framework.Graphics.GraphicsDevice,Microsoft.Xna.Framework.Content.ContentManager)";
}
