/*
 * Shared constants: the package type names, one optional-content identifier, and enums for content
 * status, conflict choices and the kinds of pending change.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq;
namespace VeldaLin.Packages {
public static class PackageTypes
{
 public const string Maps="maps";
 public const string Geodata="geodata";
 public const string Renderer3D="renderer3d";
 public const string Plugin="plugin";
 public const string Script="script";
 public const string App="app";
}
public static class OptionalContent
{
 public const string Renderer3D="renderer-godot";
}

public enum ContentStatus { NotInstalled, UpToDate, UpdateAvailable, Unrecognized, Unavailable }
public enum ConflictChoice { Cancel, Keep, Overwrite }
public enum PendingKind { Update, Rollback }
}
