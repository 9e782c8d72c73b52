/*
 * Parses, orders and matches package versions. SemanticVersion reads a major number, an optional
 * minor and patch, and an optional pre-release tag, and orders them so a release outranks its
 * pre-releases. VersionRange keeps a list of operator and version terms, and Contains accepts a
 * version only when every term holds.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Text.RegularExpressions;
namespace VeldaLin.Packages {
public sealed class SemanticVersion:IComparable<SemanticVersion>,IEquatable<SemanticVersion>
{
 /// <summary>
 /// Each number allows at most nine digits and no leading zero, so int.Parse never overflows. Minor
 /// and patch may be left out.
 /// </summary>
 static readonly Regex Format=new Regex(@"^(0|[1-9][0-9]{0,8})(?:\.(0|[1-9][0-9]{0,8}))?(?:\.(0|[1-9][0-9]{0,8}))?(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?\z",RegexOptions.CultureInvariant);
 public int Major{get;}public int Minor{get;}public int Patch{get;}public string Prerelease{get;}
 SemanticVersion(int major,int minor,int patch,string prerelease){Major=major;Minor=minor;Patch=patch;Prerelease=prerelease;}
 public static bool TryParse(string text,out SemanticVersion version)
 {
  version=null;var match=text==null?null:Format.Match(text);
  if(match==null||!match.Success)return false;
  version=new SemanticVersion(Number(match.Groups[1]),Number(match.Groups[2]),Number(match.Groups[3]),match.Groups[4].Success?match.Groups[4].Value:null);
  return true;
 }
 public static SemanticVersion Parse(string text)=>TryParse(text,out var version)?version:throw new FormatException("Not a version: "+text);
 /// <summary>
 /// An absent group counts as zero, so "2" parses as 2.0.0.
 /// </summary>
 static int Number(Group group)=>group.Success?int.Parse(group.Value,CultureInfo.InvariantCulture):0;
 public int CompareTo(SemanticVersion other)
 {
  if(other==null)return 1;
  int result=Major.CompareTo(other.Major);if(result==0)result=Minor.CompareTo(other.Minor);if(result==0)result=Patch.CompareTo(other.Patch);
  if(result!=0)return result;
  if(Prerelease==other.Prerelease)return 0;
  // A release is newer than any pre-release of the same number.
  if(Prerelease==null)return 1;if(other.Prerelease==null)return -1;
  // Identifiers are compared in turn. Numeric ones compare by value and rank below any
  // alphanumeric one, others compare by ordinal text, and when all shared ones tie, more
  // identifiers win. So alpha.2 < alpha.10 < alpha.beta, and alpha < alpha.1.
  var left=Prerelease.Split('.');var right=other.Prerelease.Split('.');
  for(int i=0;i<Math.Min(left.Length,right.Length);i++)
  {
   bool leftNumber=long.TryParse(left[i],out var leftNumeric),rightNumber=long.TryParse(right[i],out var rightNumeric);
   result=leftNumber&&rightNumber?leftNumeric.CompareTo(rightNumeric):leftNumber?-1:rightNumber?1:string.CompareOrdinal(left[i],right[i]);
   if(result!=0)return Math.Sign(result);
  }
  return left.Length.CompareTo(right.Length);
 }
 /// <summary>
 /// Equality follows the ordering: two versions are equal exactly when CompareTo returns zero.
 /// </summary>
 public bool Equals(SemanticVersion other)=>other!=null&&CompareTo(other)==0;
 public override bool Equals(object obj)=>Equals(obj as SemanticVersion);
 // Numeric pre-release identifiers hash by value, as CompareTo compares them, so rc.1 and rc.01 hash alike.
 public override int GetHashCode()=>(Major*397^Minor)*397^Patch^(Prerelease?.Split('.').Aggregate(0,(hash,part)=>hash*31^(long.TryParse(part,out var number)?number.GetHashCode():part.GetHashCode()))??0);
 public override string ToString()=>$"{Major}.{Minor}.{Patch}{(Prerelease==null?"":"-"+Prerelease)}";
}

// A dependency: ">=1.2.0", "=1.4.0", "<2.0.0" - several, separated by spaces, all of which must hold.
public sealed class VersionRange
{
 readonly List<KeyValuePair<string,SemanticVersion>> _terms;
 VersionRange(List<KeyValuePair<string,SemanticVersion>> terms)=>_terms=terms;
 public static VersionRange Parse(string text)
 {
  if(string.IsNullOrWhiteSpace(text))throw new FormatException("Empty version range.");
  var terms=new List<KeyValuePair<string,SemanticVersion>>();
  foreach(var part in text.Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries))
  {
   if(part=="*")continue;
   // Two-character operators are tried first, so ">=1.0" is not read as ">" followed by "=1.0". A
   // term without an operator means exact equality, and "*" adds no term.
   var op=new[]{">=","<=",">","<","="}.FirstOrDefault(o=>part.StartsWith(o,StringComparison.Ordinal));
   terms.Add(new KeyValuePair<string,SemanticVersion>(op??"=",SemanticVersion.Parse(part.Substring(op?.Length??0))));
  }
  return new VersionRange(terms);
 }
 // A range without terms ("*") matches everything.
 public bool Contains(SemanticVersion version)=>_terms.All(term=>
 {
  int comparison=version.CompareTo(term.Value);
  switch(term.Key){case ">=":return comparison>=0;case "<=":return comparison<=0;case ">":return comparison>0;case "<":return comparison<0;default:return comparison==0;}
 });
}
}
