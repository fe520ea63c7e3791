/*
 * Data shapes for a stored config pack: its manifest with identity, source account and folder,
 * file list with sizes and hashes, parsed parameters, and a settings record naming the default
 * pack.
 */
using System.Collections.Generic;
namespace Cfg730.Core.Config
{public sealed class PackFile{public string Role{get;set;}public string RelPath{get;set;}public long Size{get;set;}public string Sha256{get;set;}}
public sealed class PackManifest
{public int FormatVersion{get;set;}=2;public string Id{get;set;}public string Name{get;set;}public string CreatedAt{get;set;}
public string SourceAccount{get;set;}public string SourceAccountName{get;set;}public string Source730Path{get;set;}
/// <summary>从哪个方案派生；空为根方案。</summary>
public string ParentId{get;set;}
public string SourceKind{get;set;}
/// <summary>
/// Files starts as an empty list; TotalBytes drives the disk-space estimate in the deploy
/// preflight.
/// </summary>
public List<PackFile>Files{get;set;}=new List<PackFile>();public int FileCount{get;set;}public long TotalBytes{get;set;}public string Note{get;set;}
public string ManifestHash{get;set;}
public ParamSet Params{get;set;}
}
public sealed class PackSettings{public string DefaultPackId{get;set;}}}
