/*
 * Reads a CS2 730 profile folder into a ParamSet holding convars, per-slot bind lists, raw video
 * values and typed sensitivity, crosshair and video fields. Parse730 drives the work: it picks
 * files under local/cfg and falls back to remote when they are missing. The Parse*Text methods
 * turn VDF text into flat case-insensitive dictionaries or bind lists through Flatten. The Get,
 * First, Num, ToInt and Bool helpers turn missing or malformed strings into null instead of
 * throwing, so every typed field is nullable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
namespace Cfg730.Core.Config
{public static class Cs2ConfigParser
{public static ParamSet Parse730(string root730){
string localCfg=Path.Combine(root730,"local","cfg");
string remote=Path.Combine(root730,"remote");
string convarsFile=Path.Combine(localCfg,"cs2_user_convars_0_slot0.vcfg");
// Slot 0's local file wins, and the remote copy is tried only when it is missing; if neither
// exists, ParseConvarsFile returns an empty dictionary and ConvarSource stays null.
if(!File.Exists(convarsFile))convarsFile=Path.Combine(remote,"cs2_user_convars.vcfg");
var convars=ParseConvarsFile(convarsFile);
var set=new ParamSet{ConvarSource=File.Exists(convarsFile)?Path.GetFileName(convarsFile):null,ConvarCount=convars.Count,Convars=convars,
VideoRaw=ParseVideoFile(Path.Combine(localCfg,"cs2_video.txt")),
Sensitivity=Num(Get(convars,"sensitivity")),MYaw=Num(Get(convars,"m_yaw")),MPitch=Num(Get(convars,"m_pitch")),ZoomSensitivity=Num(Get(convars,"zoom_sensitivity_ratio")),
ViewmodelFov=Num(Get(convars,"viewmodel_fov")),ClRighthand=Bool(Get(convars,"cl_righthand")),
Crosshair=ParseCrosshair(convars),
Video=ParseVideo(Path.Combine(localCfg,"cs2_video.txt"))};
// slot0..3
for(int i=0;i<=3;i++){var f=Path.Combine(localCfg,"cs2_user_convars_0_slot"+i+".vcfg");if(!File.Exists(f))continue;var c=ParseConvarsFile(f);set.ConvarsBySlot.Add(new SlotCount{Slot=i,Count=c.Count});}
// Each slot's binds are tagged with their slot number and merged into one list, so the same key
// can appear once per slot.
for(int i=0;i<=3;i++){var f=Path.Combine(localCfg,"cs2_user_keys_0_slot"+i+".vcfg");if(!File.Exists(f))continue;var keys=ParseBindsFile(f);set.BindsBySlot.Add(new SlotCount{Slot=i,Count=keys.Count});foreach(var k in keys){k.Slot=i;set.Binds.Add(k);}}
// The remote keys file is read only when no slot produced any binds, and its entries and count are
// filed under slot 0.
if(set.Binds.Count==0){var f=Path.Combine(remote,"cs2_user_keys.vcfg");if(File.Exists(f)){var keys=ParseBindsFile(f);foreach(var k in keys){k.Slot=0;set.Binds.Add(k);}set.BindsBySlot.Add(new SlotCount{Slot=0,Count=keys.Count});}}
set.BindCount=set.Binds.Count;return set;}
public static Dictionary<string,string> ParseConvarsFile(string path){if(!File.Exists(path))return new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);return ParseConvarsText(File.ReadAllText(path));}
/// <summary>
/// The lookup tries config/convars first, then a top-level convars node, then the whole tree.
/// </summary>
public static Dictionary<string,string> ParseConvarsText(string text){var dict=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);var root=Vdf.Parse(text);if(root==null)return dict;var convars=root.GetPathNode("config","convars")??root.GetNode("convars")??root;Flatten(convars,dict);return dict;}
public static List<BindingParam> ParseBindsFile(string path){if(!File.Exists(path))return new List<BindingParam>();return ParseBindsText(File.ReadAllText(path));}
public static List<BindingParam> ParseBindsText(string text){var list=new List<BindingParam>();var root=Vdf.Parse(text);if(root==null)return list;var bindings=root.GetPathNode("config","bindings")??root.GetNode("bindings");if(bindings==null)return list;
// Children without a value are nested blocks and are skipped; keys are lower-cased, but commands
// are kept as written.
foreach(var node in bindings.Children){if(node.Value==null)continue;list.Add(new BindingParam{Key=node.Key.ToLowerInvariant(),Command=node.Value});}return list;}
/// <summary>
/// Returns null rather than an empty object when the file is missing or does not parse, so callers
/// must null-check Video.
/// </summary>
public static VideoParams ParseVideo(string path){if(!File.Exists(path))return null;var root=Vdf.Parse(File.ReadAllText(path));if(root==null)return null;var video=root.GetNode("video.cfg")??root;
return new VideoParams{Width=ToInt(video.GetValue("setting.defaultres")),Height=ToInt(video.GetValue("setting.defaultresheight")),Refresh=ToInt(video.GetValue("setting.refreshrate_numerator")),
Fullscreen=Bool(video.GetValue("setting.fullscreen")),Vsync=Bool(video.GetValue("setting.mat_vsync")),Aspect=ToInt(video.GetValue("setting.aspectratiomode")),
GpuLevel=ToInt(video.GetValue("setting.gpu_level")),
VendorId=video.GetValue("VendorID"),DeviceId=video.GetValue("DeviceID"),KnownDevice=video.GetValue("setting.knowndevice")};}

/// <summary>解析 cs2_video.txt 的全部叶子值。</summary>
public static Dictionary<string,string> ParseVideoFile(string path)
{
var dict = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
if (!File.Exists(path)) return dict;
var root = Vdf.Parse(File.ReadAllText(path));
if (root == null) return dict;
var video = root.GetNode("video.cfg") ?? root;
Flatten(video, dict);
return dict;
}

static CrosshairParams ParseCrosshair(Dictionary<string,string> c)
{
// No crosshair object is built unless at least one of the style, size or length keys exists.
if(!c.ContainsKey("cl_crosshairstyle")&&!c.ContainsKey("cl_crosshairsize")&&!c.ContainsKey("cl_crosshair_length"))return null;
// The raw outline value is kept as a mode and also reduced to a flag: "2" gives OutlineMode 2 and
// Outline true, "0" gives false, and a missing key gives null for both.
var outline=ToInt(Get(c,"cl_crosshair_drawoutline"));
// First returns the first listed name that has a value, so cl_crosshair_length wins over
// cl_crosshairsize when both are present.
return new CrosshairParams{Style=ToInt(Get(c,"cl_crosshairstyle")),Length=Num(First(c,"cl_crosshair_length","cl_crosshairsize")),
Thickness=Num(First(c,"cl_crosshair_thickness","cl_crosshairthickness")),Gap=Num(First(c,"cl_crosshair_gap","cl_crosshairgap")),
Dot=Bool(Get(c,"cl_crosshairdot")),T=Bool(Get(c,"cl_crosshair_t")),Alpha=Num(First(c,"cl_crosshaircolor_a","cl_crosshairalpha")),
OutlineMode=outline,Outline=outline.HasValue?(bool?)(outline.Value!=0):null,OutlineSize=Num(Get(c,"cl_crosshair_outlinethickness")),
R=ToInt(Get(c,"cl_crosshaircolor_r")),G=ToInt(Get(c,"cl_crosshaircolor_g")),B=ToInt(Get(c,"cl_crosshaircolor_b")),ColorIndex=ToInt(Get(c,"cl_crosshaircolor")),
ScreenHeight=ToInt(Get(c,"cl_crosshair_screen_height"))};
}

/// <summary>
/// Leaf values are stored under their bare key, so nesting is lost and a later duplicate key
/// overwrites an earlier one.
/// </summary>
static void Flatten(VdfNode node,Dictionary<string,string> map){if(node==null)return;foreach(var ch in node.Children){if(ch.Value!=null)map[ch.Key]=ch.Value;else Flatten(ch,map);}}
static string Get(Dictionary<string,string> map,string key){string v;return map.TryGetValue(key,out v)?v:null;}
static string First(Dictionary<string,string> map,params string[] keys){foreach(var k in keys){var v=Get(map,k);if(v!=null)return v;}return null;}
static double? Num(string value)
{
if(string.IsNullOrWhiteSpace(value))return null;
double d;
// Parsing uses the invariant culture with Float style: "1.5" parses, while "1,5" or "abc" give
// null.
return double.TryParse(value,NumberStyles.Float,CultureInfo.InvariantCulture,out d) ? (double?)d : null;
}
/// <summary>
/// Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes 4.
/// </summary>
static int? ToInt(string value){var d=Num(value);return d.HasValue?(int?)Math.Round(d.Value) : null;}

static bool? Bool(string value)
{
if(string.IsNullOrWhiteSpace(value))return null;
// Only 0, 1, true or false count, in any case and with surrounding spaces; "2" or "yes" give null.
var t=value.Trim().ToLowerInvariant();
if(t=="1"||t=="true")return true;
if(t=="0"||t=="false")return false;
return null;
}
}}
