/*
 * Where the program's packages come from. The mirrors and the public keys the signed catalog must
 * verify against are read from Data/package-sources.json in the program folder, a small settings
 * file that ships with the program; its default mirror is the vendor's package host. The same
 * folder is the one the updates and the content install into. A run against another repository
 * (for example one served on 127.0.0.1) edits that file; the tests point Folder at their own copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VeldaLin.Packages;

namespace VeldaLin.Infrastructure {
	internal static class PackageSource {
		/// <summary>The program folder: packages install here, and the settings file is read from its Data folder.</summary>
		internal static string Folder { get; set; } = AppDomain.CurrentDomain.BaseDirectory;

		private static string SettingsPath => Path.Combine(Folder, "Data", "package-sources.json");

		/// <summary>Mirrors in the order they are tried.</summary>
		public static PackageDownloader CreateDownloader() {
			return new PackageDownloader(Read().Mirrors.Select(m => new Uri(m)));
		}

		public static AppUpdate CreateAppUpdate(PackageDownloader downloader) {
			return new AppUpdate(Folder, downloader, TrustedKeys);
		}

		public static ContentSetup CreateSetup(PackageDownloader downloader) {
			return new ContentSetup(Folder, downloader, TrustedKeys);
		}

		/// <summary>What a package's "requires" is checked against: the running program's version.</summary>
		public static IReadOnlyDictionary<string, string[]> Environment {
			get { return new Dictionary<string, string[]> { [AppUpdate.PackageId] = new[] { UpdateManager.GetLocalVersion().ToString() } }; }
		}

		/// <summary>Public parts only (keyId, modulus, exponent), as PackageJson writes SigningKey.PublicPart().</summary>
		public static SigningKey[] TrustedKeys {
			get { return Read().TrustedKeys; }
		}

		/// <summary>Read on every use, so an edited file counts from the next check on.</summary>
		private static Sources Read() {
			return PackageJson.Read<Sources>(File.ReadAllBytes(SettingsPath));
		}

		private sealed class Sources {
			public string[] Mirrors { get; set; } = new string[0];

			public SigningKey[] TrustedKeys { get; set; } = new SigningKey[0];
		}
	}
}
