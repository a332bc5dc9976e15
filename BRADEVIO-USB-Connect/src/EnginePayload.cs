/*
 * Prepares and checks the bundled engine folder before it is used. EngineRuntime.EnsureReady first
 * hashes the packed payload file against EngineBuild.PayloadHash. If the engine folder already
 * exists, it is rechecked with Verify. Otherwise Extract unpacks the payload into a fresh staging
 * folder, which is then moved into place. Extract and Verify both build their expected set through
 * Manifest from the parallel EngineBuild.Names and EngineBuild.Hashes arrays, and every catalogue
 * and archive name is validated by SafePath. Any deviation throws InvalidDataException, and
 * callers show its message.
 */
using System;using System.Collections.Generic;using System.IO;using System.IO.Compression;using System.Security.Cryptography;using System.Text.RegularExpressions;
namespace AlnoLix{
/// <summary>
/// Build-time catalogue of the packed engine. Names and Hashes are parallel arrays: Hashes[i] is
/// the expected lowercase hex SHA-256 of the file at Names[i], and Manifest rejects the pair if
/// their lengths differ.
/// </summary>
internal static class EngineBuild{
internal const bool Ready=true;
/// <summary>
/// Expected Hash() result for the whole packed payload file, checked by EnsureReady before anything
/// is read from it.
/// </summary>
internal const string PayloadHash="99db2fb08f5314d047ccce1d91a15cdf4813247c7f861b350fb93c970d02b25f";
/// <summary>
/// Expected Hash() result for the source package file, checked by the sources form before that file
/// is copied out.
/// </summary>
internal const string SourceHash="ec6244d72d10fa680db9680b071757093fce6b28fc9d25b24afafd5779c46412";
/// <summary>
/// Relative paths inside the engine folder, always '/'-separated. SafePath rejects backslashes, so
/// a Windows-style separator here would fail the catalogue check. Lookups against archive entries
/// and disk files ignore case.
/// </summary>
internal static readonly string[] Names=new string[]{
"LICENCE",
"BRADEVIO-BRANDING-RECEIPT.json",
"BRADEVIO-MODIFICATIONS.txt",
"AlnoLix.exe",
"data/app.so",
"data/flutter_assets/AssetManifest.bin",
"data/flutter_assets/AssetManifest.json",
"data/flutter_assets/FontManifest.json",
"data/flutter_assets/NOTICES.Z",
"data/flutter_assets/assets/actions.svg",
"data/flutter_assets/assets/actions_mobile.svg",
"data/flutter_assets/assets/address_book.ttf",
"data/flutter_assets/assets/android.svg",
"data/flutter_assets/assets/arrow.svg",
"data/flutter_assets/assets/auth-apple.svg",
"data/flutter_assets/assets/auth-auth0.svg",
"data/flutter_assets/assets/auth-default.svg",
"data/flutter_assets/assets/auth-facebook.svg",
"data/flutter_assets/assets/auth-github.svg",
"data/flutter_assets/assets/auth-gitlab.svg",
"data/flutter_assets/assets/auth-google.svg",
"data/flutter_assets/assets/auth-microsoft.svg",
"data/flutter_assets/assets/auth-okta.svg",
"data/flutter_assets/assets/call_end.svg",
"data/flutter_assets/assets/call_wait.svg",
"data/flutter_assets/assets/chat.svg",
"data/flutter_assets/assets/chat2.svg",
"data/flutter_assets/assets/checkbox-outline.svg",
"data/flutter_assets/assets/chevron_up_chevron_down.svg",
"data/flutter_assets/assets/close.svg",
"data/flutter_assets/assets/device_group.ttf",
"data/flutter_assets/assets/display.svg",
"data/flutter_assets/assets/display_switcher.svg",
"data/flutter_assets/assets/dots.svg",
"data/flutter_assets/assets/file.svg",
"data/flutter_assets/assets/file_transfer.svg",
"data/flutter_assets/assets/folder.svg",
"data/flutter_assets/assets/folder_new.svg",
"data/flutter_assets/assets/fullscreen.svg",
"data/flutter_assets/assets/fullscreen_exit.svg",
"data/flutter_assets/assets/gestures.ttf",
"data/flutter_assets/assets/home.svg",
"data/flutter_assets/assets/icon.png",
"data/flutter_assets/assets/icon.svg",
"data/flutter_assets/assets/insecure.svg",
"data/flutter_assets/assets/insecure_relay.svg",
"data/flutter_assets/assets/kb_layout_iso.svg",
"data/flutter_assets/assets/kb_layout_not_iso.svg",
"data/flutter_assets/assets/keyboard_mouse.svg",
"data/flutter_assets/assets/linux.svg",
"data/flutter_assets/assets/logo.png",
"data/flutter_assets/assets/logo_dark.png",
"data/flutter_assets/assets/logo_light.png",
"data/flutter_assets/assets/mac.svg",
"data/flutter_assets/assets/message_24dp_5F6368.svg",
"data/flutter_assets/assets/more.ttf",
"data/flutter_assets/assets/peer_searchbar.ttf",
"data/flutter_assets/assets/pinned.svg",
"data/flutter_assets/assets/rec.svg",
"data/flutter_assets/assets/record_screen.svg",
"data/flutter_assets/assets/refresh.svg",
"data/flutter_assets/assets/scam.png",
"data/flutter_assets/assets/screen.svg",
"data/flutter_assets/assets/search.svg",
"data/flutter_assets/assets/secure.svg",
"data/flutter_assets/assets/secure_relay.svg",
"data/flutter_assets/assets/tabbar.ttf",
"data/flutter_assets/assets/transfer.svg",
"data/flutter_assets/assets/trash.svg",
"data/flutter_assets/assets/unpinned.svg",
"data/flutter_assets/assets/voice_call.svg",
"data/flutter_assets/assets/voice_call_waiting.svg",
"data/flutter_assets/assets/win.svg",
"data/flutter_assets/fonts/MaterialIcons-Regular.otf",
"data/flutter_assets/packages/dash_chat_2/assets/placeholder.png",
"data/flutter_assets/packages/dash_chat_2/assets/profile_placeholder.png",
"data/flutter_assets/packages/flex_color_picker/assets/opacity.png",
"data/flutter_assets/packages/wakelock_plus/assets/no_sleep.js",
"data/flutter_assets/packages/window_manager/images/ic_chrome_close.png",
"data/flutter_assets/packages/window_manager/images/ic_chrome_maximize.png",
"data/flutter_assets/packages/window_manager/images/ic_chrome_minimize.png",
"data/flutter_assets/packages/window_manager/images/ic_chrome_unmaximize.png",
"data/flutter_assets/shaders/ink_sparkle.frag",
"data/icudtl.dat",
"desktop_drop_plugin.dll",
"desktop_multi_window_plugin.dll",
"dylib_virtual_display.dll",
"engine-manifest.json",
"file_selector_windows_plugin.dll",
"flutter_custom_cursor_plugin.dll",
"flutter_gpu_texture_renderer_plugin.dll",
"flutter_windows.dll",
"librustdesk.dll",
"screen_retriever_plugin.dll",
"texture_rgba_renderer_plugin.dll",
"uni_links_desktop_plugin.dll",
"url_launcher_windows_plugin.dll",
"window_manager_plugin.dll",
"window_size_plugin.dll"};
/// <summary>
/// Must keep the same order and count as Names. Each value must match ^[0-9a-f]{64}$ exactly, so
/// uppercase hex is rejected.
/// </summary>
internal static readonly string[] Hashes=new string[]{
"6f1e622c82a380075843bb084a7ec3b1f1d12a4a02526d75e78b0924a860aa75",
"d53824905e54b4ccc7e1a850932fcb74e7eb55590fbef39014adcb1a132f6a6c",
"53f63d60af1a916b5e7652871ef8ca4a4fa1fe6c03401c7d3debd9079ef2574c",
"03970d6f9f9455bba5f3fbb6a7f079b8a26d283cea7c7b4bca184cf2328feebc",
"e296bd4d0de958fab7a161c46e27cf71354384f743dabb5d04287c3ff4cc9be5",
"09c8dd8f97a45912011245c9ea6c921596332d9acf8268949322f2fa9fa10403",
"53db417fc7ea3c4faeddd8d141ffea6d082baad1a86de3770b34b96f35f0c4b2",
"068f1cc96816fab157a6813ce233731e46bf661ad84d0018381fb58b19396886",
"3a954b3aa19ce2c177fe820b00be67cdfd2335cda124f378c837071f6a8c9d65",
"ef6597b20e4578e8a6ddfe62f46a9681a8e4649b132f1f10f9fc5da15018a7c9",
"527c6a251e5053ace7e469d2b1080108448ade654a5641a3b8d4052df94a13cf",
"c725b18176aa78151e013222a9fc9c439a9a9106d6c061e8f617162a80a8b4f7",
"3feb445086c26cc0db5153b5501bfa29d7824cb62f287f2217c51d728ce61522",
"fe040cf78012f519f391e664c55cd3170be59575520995a4bc143d2943fb1d64",
"98583b4cf0dc8afe3b5025fce65f261c2f01264afdbea19b591853e8e93d7fbe",
"65360327073579c1e72626b3dad257913c6653bfc82b1becddd5f49179fa511a",
"1e555baf5a32c88d5f1e47648c0fdae13e211e6a743632cd68256cd35aa259e2",
"7d05241541ea2ac9a918a5852ace86c06673d8aa54cc02a274c8bc5ff7efa715",
"699aae703998c04758bc8c90ed9e89baaf7cd3ce9b90f6b261cd18b2e9a0b32f",
"976be154f07bed12377690ddfe734bf94ff01858f9ce28a0a526db7617130e5e",
"442e7678b4ba49a4261222bff05e52c9c892d4b37f5403c974f3ecf79007bc4b",
"45bd7de758b979cb6b8735abb4d1ad8e5e3ed4f6c24a969d6b724fdc413cd1a7",
"483911dd70639a6c5c20d7c44b26593a7032fd0c61c824646e5692b019d51fdb",
"a9b2e7de60c87f5289db4eafe78e997a70d76d7a4245d2b2cfa7ccb7ae3605a0",
"b6bf409d50255048c0b8e73397190a222a6c26f32326ad654dbebb8794525fb4",
"b59da6aea860332acff94d1b630ee8cc8d2e67aef38227815879e64d7695d3de",
"04095957aab18a9f44044ddb649444e2fdd9454bf07c79f87d47d3d7ce902033",
"b8520bb0397257021199d933bee9e047cf35347fa56fe615cdfba201294f87c0",
"5b5fd77cd98711d9a4815a761aabec5a97157e4d74eb2cfa61e3b72f527c252c",
"19b67ad30d9024bf95714bba11576eb5a04b6950eb9760c987e4b2773e0544ac",
"757071e3671adac7f6fca290259e782ddaf8e5a8381cf14b6984b3f05c67412f",
"e8cbf643fa4c34782a94f401504e77adf2610e0145b3c99013c3d69639aa07d5",
"d3558a4f9d540c07521710faa03598b6be885ad15ce1375e4d349c8f69011c8a",
"a99cad2b4112f6c593657783b25abced982cce342866554cd8e37ffc364b50fb",
"4a17002f83a6b30239f172f9d7d7c26e3c6ccfa029c22f11af020981a5f41291",
"33f79b7d82b7c44a51791f942f12b754f7fdcbbfe6dbcc783af3ac55527edea0",
"6a1c84071c3d76e796e06909cb6e338e2d6c07e9784376289234f237711b8b8f",
"a8672a3dc43ca1db7b9889c6642e43a7bb818af908dda8754b509233003c39d8",
"524bfa7c693571d43e298c9a63a1813a4302b9dd40ac34519479a09d21ed08e3",
"d06c8eb61ecb9b5ff1c1c91f3e29e9b00e812a131e0fd092be441de79c3b65c7",
"195ff53b2eff7718dbaa69e30685d63986d5a1ee6cf3de6090989d880f0e3c5c",
"02de1b923b3ae4e15b9027db1db70c32717b72ce6c8b52c46e235df6a768d023",
"d2a9bb23cde880f4eb9da60175ee60afa27b889a347f280b5ebef722adcdedad",
"d9736f888a8427a5a8ec798b6d3864706cff6be56afd67744d1c62617911f64e",
"b25093ec9bf629995f2ed67603cf10dd98425a318b98c460b9be569aa71a8102",
"9cb9c44ff9b003bf0a8254c940eb8835846c977035129cc755704b6d5b3cae0b",
"fcd844ad1f7b360edef92f1f18a9dd42a87bf436c5a3e2d4d5bcc88bc2da638b",
"58ca6bbc9f5da46610f5ee7d948d6027458b8e1421422c9acfe43002cb50d513",
"926010c7049e648ae1c9f0cf87c8b5342da0f5f701db1420629fefdad1c073cf",
"ed618b2fc45b47cedd01d63ff3e725158f7287b163b1119cf4992fd524fc6dc4",
"d2a9bb23cde880f4eb9da60175ee60afa27b889a347f280b5ebef722adcdedad",
"d2a9bb23cde880f4eb9da60175ee60afa27b889a347f280b5ebef722adcdedad",
"d2a9bb23cde880f4eb9da60175ee60afa27b889a347f280b5ebef722adcdedad",
"99f529a74e1e8cb086cd338864dbe334a1fa758c5b53faeca2ebb3b57caeb1bf",
"11c36e1555a8f74aeca3de9d259122d51b6206b8ada4872e3259bcd8e6a994f2",
"54d71ef06045813df9227bd03e97a082c4bf22def1483e8dd5343391508d5740",
"28be41836cefbe1f6f59d2b17d58bd944923285e6c8b9e574e6ec7d7643873d9",
"db10b9be0bd09d2a70ccabd1be2145d334ec2ccf135e10058f4e6a628b900c0d",
"7b8b348d37bc747db1b78f5ad1f312ac1ee2f7af7ebd9a10d05c41cd9eabcd18",
"4f8461b4811429f5080acfe3514f9c8cc75caa968e1ee29e5334eff3c6e575bd",
"c82401190b54604d878b2c418e54d629369efe77b4ae5be0da76b02c0a541b65",
"73b10db88c45da3604b2c10492d60452f8d4efcaaf31f953ccd9ee8ecaee0801",
"c25d47a1d34d258629d1826dba784ee6092b705cf328260afa44f4809f0df391",
"b7868a196030ea2f7f15dc954057b57f3a80865a92432249505a059b31bbafb5",
"74082330afa95c3f2c1220efb7a38e420243c7b2cec97091073abe7e199cb2a9",
"1d3be44539e7e1afb79f29359b9dd451e714fd94b9acc382997b749af156a213",
"a17ca0a8f7d5aa5ea3f6380f3a282b98b3d66135bb0cee5d431082f560030db8",
"b0668dbf64e68e88860032eb6510daf5018aef02138d4c13ce544b817fbdb689",
"cbd53c61f856910fb53b8e184f5aa72f6c356979c047578563461c4559ad6355",
"5a9e5eaf50ddb4505279fc6c89c9d63f623e5e7423cc40f7d088e2b36c3e4f4c",
"66678adc66d724ca25088ffea6508c5757b5a0012e39a78a45463cced52852c1",
"9fdc429170ecebd5f8aaafde07b20f5a63e9029164c8f857b51b32b39e3330e6",
"0ef23580fc65eb8e151e0d2744db1525d8d54258fc5afc51e2719a7e2a5335f6",
"d9865b671a09d683d13a863089d8825e0f61a37696ce5d7d448bc8023aa62453",
"17e85113e43a4ddba198adf0bdc7502340765782c9d2f85c43e6516e9f395b64",
"4064371da447aa1fa2d15b63b676bd4c8adf4db3f516f8ed604cc92dcddcb6ba",
"8f40db314a0a7eab3ebc1817b78547496fbed922203783a1a8a4adb2afda0976",
"dce4eef0b197b640ad6aaab2228ee1ee7dccf8bd6d6b5de5484dd1bd16430a78",
"70fe0130bbbd928d04cd33a49ecde422ec54fd748b7a4e983f4e31be6e73f5f5",
"93f2ed012ec01288b78ad4816ef254261e9ff25e8a9858359b45431c9a5de5f4",
"0976edbb9977136544af17de125f345a41065694de92036d9365817ea6d8f05a",
"3d375930c514ec2ebc0603ad1e1398b4daf458951042a97232d16f17e1c9603b",
"3aa09424d1dc391fd59a9735efe986ff43302b5e5bc310926afe11c68626c3b2",
"c12537022ef818991a7bfed41a76d8d6ae962ffbc0e6511ac762a5d0845e7f7c",
"98d02ada5047788fabed663e6ce103bd00b33d7681acd213662920b7162abc31",
"51e82068ed2a1c7834c3b6d76746ff9a045710a76b50bfb53fce7939f88c59c0",
"ae80f7eb59a967b22be025c0d926d9baeaa582d04dc608e0c7d6a4f7d7cc4e89",
"b04f2c371b2ec37d9779ef835fc705e7634c22cf139b7a3a924dcedeec238dce",
"3e894889df74adfc426d1e95ae8275bf8242bf63ed1ef28dc914dff8a48d678d",
"e0e97cf094da636a4f8d2799edf414bb911975c8a22f260ebbe626acc6374109",
"02834d685307f0c7b7c08a4fc5b396552ccbd7d8138a4bbbac0999dfcc30f8bb",
"295d3767a5e5c4017f4877e67a4a8926178ecdfbb1196c3bd21ec5f5097f5ed3",
"fe6e2ce63a603a1587055f68f81d2f0cd53949938d2587424aa7c2652ec06252",
"071ab6c966caa3d5660c33d4f1e3dca7a6a21b7e9b9f36bdb229c667821aaad4",
"d35dac7eecd25a8484ac26874ea5cf9062252bc2eda3faededdfd647132d739a",
"567caff43f47f043bdee5fc7bf6677a79fcbeac8dc44ee4f64563f6c4fe31d04",
"7c01e9733381e405fc69d85b8f59213d4f9699f4dd6ef8e7c0b80449c0c5d649",
"d54785f7b89a16cfbf0af3b9bb7b66a7ce6402bf5b57f87ad897270f4813bad9",
"d2b27c8a21d52f9a4a1770f2a8918faabf8e566163a0eb12359f8f96a8e0b6ec"};}
/// <summary>Maximum size and path checks for the engine payload. Size is checked while
/// streaming so data cannot expand past the limit.</summary>
public static class EnginePayloadPolicy{
/// <summary>
/// Upper bound of 512 MiB (536,870,912 bytes), applied both to each entry's declared length and to
/// the running total of bytes Extract actually writes.
/// </summary>
public const long MaximumExpandedBytes=512L*1024L*1024L;
/// <summary>
/// Manifest rejects any catalogue with more names than this.
/// </summary>
public const int MaximumFiles=10000;
/// <summary>
/// Streams the file through SHA-256 and formats the digest as 64 lowercase hex characters with no
/// separators, the same form stored in EngineBuild, so results compare with plain string equality.
/// </summary>
public static string Hash(string path){using(var input=File.OpenRead(path))using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(input)).Replace("-","").ToLowerInvariant();}
/// <summary>
/// Turns a catalogue or archive name into an absolute path under root, or throws. The raw
/// '/'-separated name is checked segment by segment first; then the combined path is normalised and
/// must still begin with root plus a separator. Example: root C:\app\stage and name data/icudtl.dat
/// yield C:\app\stage\data\icudtl.dat, while a/../../x is already stopped by the ".." segment rule.
/// </summary>
public static string SafePath(string root,string name){
// Refuses empty names, names over 512 characters, '/'-rooted names and any backslash before
// splitting.
if(string.IsNullOrEmpty(name)||name.Length>512||name.StartsWith("/")||name.Contains("\\"))throw new InvalidDataException("Invalid engine path");
foreach(var segment in name.Split('/')){
// Rejects empty segments (from "//" or a trailing '/'), "." and "..", segments ending in a dot or
// space (which Windows trims), and characters Windows forbids in file names.
if(segment.Length==0||segment.Length>240||segment=="."||segment==".."||segment.EndsWith(".")||segment.EndsWith(" ")||segment.IndexOfAny(new char[]{':','*','?','"','<','>','|'})>=0)throw new InvalidDataException("Invalid engine path");
foreach(var c in segment)if(char.IsControl(c))throw new InvalidDataException("Invalid engine path");
// Windows device names fail with or without an extension and in any case. "nul" and "Com1.txt"
// fail, but "CONSOLE" passes, because the match must be followed by a dot or the end of the
// segment.
if(Regex.IsMatch(segment,@"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\.|$)",RegexOptions.IgnoreCase))throw new InvalidDataException("Reserved engine path");
}
// Appending exactly one separator stops a sibling such as C:\app\stage2 from passing the prefix
// test for C:\app\stage.
var fullRoot=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
var full=Path.GetFullPath(Path.Combine(root,name.Replace('/',Path.DirectorySeparatorChar)));
// Compared ignoring case, matching how Windows file paths behave.
if(!full.StartsWith(fullRoot,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Engine path leaves its folder");
return full;
}
/// <summary>
/// Builds the case-insensitive name-to-hash map used by Extract and Verify, rejecting the whole
/// catalogue on the first bad entry. Beyond the per-entry checks, it refuses names that differ only
/// by case, since the dictionary treats them as duplicates. It also refuses any name that is a
/// folder prefix of another, since one path cannot be both a file and a directory.
/// </summary>
public static Dictionary<string,string> Manifest(string root,string[] names,string[] hashes){
if(names.Length!=hashes.Length||names.Length==0||names.Length>MaximumFiles)throw new InvalidDataException("Invalid engine catalogue");
var result=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
// SafePath is called here only to validate, and its result is discarded. A null hash becomes ""
// and so fails the pattern.
for(int i=0;i<names.Length;i++){SafePath(root,names[i]);if(!Regex.IsMatch(hashes[i]??"",@"^[0-9a-f]{64}$")||result.ContainsKey(names[i]))throw new InvalidDataException("Invalid engine catalogue entry");result.Add(names[i],hashes[i]);}
foreach(var name in names){
var slash=name.IndexOf('/');
// Tests the prefix before each '/' in the name. For data/flutter_assets/NOTICES.Z the checked
// prefixes are data and data/flutter_assets, and the catalogue fails if either is itself listed as
// a file.
while(slash>=0){if(result.ContainsKey(name.Substring(0,slash)))throw new InvalidDataException("Engine file/directory conflict");slash=name.IndexOf('/',slash+1);}
}
return result;
}
/// <summary>
/// Reparse points include symbolic links and junctions; refusing them means the walk never descends
/// into, or hashes, a link target.
/// </summary>
static void RejectReparse(string path){if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Engine links are not allowed");}
/// <summary>
/// Checks that the tree under root holds exactly the catalogued files with matching hashes. Every
/// file found must be listed and match, and the match count must equal the catalogue size, so extra
/// and missing files both fail. Folders are not listed, so an empty folder passes.
/// </summary>
public static void Verify(string root,string[] names,string[] hashes){
// Iterative depth-first walk using an explicit stack instead of recursion.
var expected=Manifest(root,names,hashes);RejectReparse(root);int seen=0;var pending=new Stack<string>();pending.Push(root);
while(pending.Count>0){
foreach(var entry in Directory.GetFileSystemEntries(pending.Pop())){
RejectReparse(entry);
if(Directory.Exists(entry))pending.Push(entry);
else{
// Cuts root and the following separator from the entry path and restores '/' separators so the
// result matches catalogue keys. For example, root C:\e and entry C:\e\data\app.so give
// data/app.so. This relies on GetFileSystemEntries returning paths that start with root as given.
var relative=entry.Substring(root.TrimEnd(Path.DirectorySeparatorChar).Length+1).Replace(Path.DirectorySeparatorChar,'/');string expectedHash;
// A missing key and a wrong hash raise the same error, naming the relative path.
if(!expected.TryGetValue(relative,out expectedHash)||Hash(entry)!=expectedHash)throw new InvalidDataException("Engine file is missing, unexpected or changed: "+relative);
seen++;
}
}
}
// Catches catalogued files that never turned up during the walk.
if(seen!=expected.Count)throw new InvalidDataException("Engine files are incomplete");
}
/// <summary>
/// Unpacks a ZIP stream into root, which must exist and be empty, writing only catalogued entries
/// and each at most once. Each file's hash is checked, then the total count, then Verify runs over
/// the result. FileMode.CreateNew makes a name already on disk throw instead of being overwritten.
/// The first problem throws, and partly written files are left for the caller to remove.
/// </summary>
public static void Extract(Stream payload,string root,string[] names,string[] hashes){
// Requiring an empty folder means the final Verify sees only what this archive produced.
var expected=Manifest(root,names,hashes);RejectReparse(root);if(Directory.GetFileSystemEntries(root).Length!=0)throw new InvalidDataException("Engine staging folder must be empty");
var seenExtracted=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;
// leaveOpen is true, so disposing the archive does not close the caller's payload stream.
using(var zip=new ZipArchive(payload,ZipArchiveMode.Read,true)){
foreach(var item in zip.Entries){
var name=item.FullName;var output=SafePath(root,name);
string expectedHash;
// Refuses an entry that is not in the catalogue, repeats an already extracted name (ignoring
// case), declares a length above the limit, or carries the Unix symbolic-link file type (0xA000)
// in the high 16 bits of its external attributes.
if(!expected.TryGetValue(name,out expectedHash)||!seenExtracted.Add(name)||item.Length>MaximumExpandedBytes||((item.ExternalAttributes>>16)&0xF000)==0xA000)throw new InvalidDataException("Unexpected engine payload entry");
// Creates any intermediate folders; output always has a parent because SafePath placed it under
// root.
Directory.CreateDirectory(Path.GetDirectoryName(output));
using(var input=item.Open())using(var destination=new FileStream(output,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
var buffer=new byte[65536];int read;
// total accumulates across all entries, not per file, so the limit bounds the whole unpacked
// payload. The check runs before each write, so data past the limit never reaches disk.
while((read=input.Read(buffer,0,buffer.Length))>0){total+=read;if(total>MaximumExpandedBytes)throw new InvalidDataException("Engine payload too large");destination.Write(buffer,0,read);}
}
// Rehashes the file from disk after its stream is closed, so the check covers what was actually
// written.
if(Hash(output)!=expectedHash)throw new InvalidDataException("Engine checksum mismatch");
}
}
// Every catalogue entry must have appeared in the archive.
if(seenExtracted.Count!=expected.Count)throw new InvalidDataException("Engine payload incomplete");
// A final walk of the folder also confirms that no stray files or links sit beside the extracted
// ones.
Verify(root,names,hashes);
}
}
/// <summary>
/// Locates the engine next to the running program and makes sure it is present and intact before
/// use.
/// </summary>
internal static class EngineRuntime{
internal static string DirectoryPath{get{return Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"BRADEVIO-Engine");}}
internal static string Executable{get{return Path.Combine(DirectoryPath,"AlnoLix.exe");}}
/// <summary>
/// Requires the payload file to exist, not be a link and hash to PayloadHash, even when the engine
/// folder is already unpacked. An existing folder is only rechecked, never repaired. Otherwise the
/// payload is extracted into a uniquely named staging folder and moved to the final name, so the
/// final folder appears only after a full, verified extraction.
/// </summary>
internal static void EnsureReady(){
var payload=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"BRADEVIO-Engine.payload");
if(!File.Exists(payload)||(File.GetAttributes(payload)&FileAttributes.ReparsePoint)!=0||EnginePayloadPolicy.Hash(payload)!=EngineBuild.PayloadHash)throw new InvalidDataException("The included BRADEVIO engine is missing or damaged. Download a fresh BRADEVIO installer.");
var engineDirectory=DirectoryPath;
if(Directory.Exists(engineDirectory)){EnginePayloadPolicy.Verify(engineDirectory,EngineBuild.Names,EngineBuild.Hashes);return;}
// The "N" format gives 32 hex digits with no hyphens; the random GUID keeps this staging folder
// apart from any other one left in the same place.
var stage=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"bradevio-engine-stage-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);
// After a successful Move the staging path no longer exists, so the finally block deletes it only
// when extraction or the move failed.
try{using(var input=File.OpenRead(payload))EnginePayloadPolicy.Extract(input,stage,EngineBuild.Names,EngineBuild.Hashes);Directory.Move(stage,engineDirectory);}finally{if(Directory.Exists(stage))Directory.Delete(stage,true);}
}
}
}
