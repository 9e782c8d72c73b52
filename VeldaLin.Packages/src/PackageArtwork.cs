/*
 * Images shown for a package: icon, cover and thumbnail, each an HTTPS URL, with alternative text.
 */
namespace VeldaLin.Packages
{
    using System;
    using System.IO;

    public sealed class PackageArtwork
    {
        public string Icon { get; set; }
        public string Cover { get; set; }
        public string Thumbnail { get; set; }
        public string Alt { get; set; }

        /// <summary>Every image that is set must be an absolute HTTPS URL.</summary>
        public void Validate()
        {
            foreach (var url in new[] { Icon, Cover, Thumbnail })
            {
                if (url != null && !(Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps))
                    throw new InvalidDataException("Artwork must use HTTPS image URLs.");
            }
        }
    }
}
