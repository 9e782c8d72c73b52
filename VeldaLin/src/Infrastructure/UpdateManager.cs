/*
 * The running program's own version, in the three-part form the package catalog compares
 * (SemanticVersion reads "a.b.c" and refuses a four-part assembly version).
 */
using System;

namespace VeldaLin.Infrastructure {
	internal static class UpdateManager {
		public static Version GetLocalVersion() {
			var version = typeof(UpdateManager).Assembly.GetName().Version ?? new Version(0, 0, 0);
			return new Version(version.Major, version.Minor, Math.Max(version.Build, 0));
		}
	}
}
