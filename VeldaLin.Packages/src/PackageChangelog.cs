/*
 * The release notes record of one package version: the range of source commits it covers.
 */
namespace VeldaLin.Packages
{
    using System.IO;
    using System.Text.RegularExpressions;

    public sealed class PackageChangelog
    {
        static readonly Regex CommitId = new Regex("^[0-9a-f]{7,40}$");

        public string FromCommit { get; set; }
        public string ToCommit { get; set; }

        /// <summary>Both ends must be commit ids: 7 to 40 lowercase hex digits.</summary>
        public void Validate()
        {
            foreach (var commit in new[] { FromCommit, ToCommit })
            {
                if (commit == null || !CommitId.IsMatch(commit))
                    throw new InvalidDataException("Not a commit id: " + commit);
            }
        }
    }
}
