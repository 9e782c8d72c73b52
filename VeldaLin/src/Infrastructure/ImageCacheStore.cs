/*
 * The shared store of images drawn for the screen. GraphicsRenderingManager clears it when the GPU
 * choice changes, so no image drawn under the old setting is shown again. No screen in the build
 * stores an image here; one that caches images adds them under its own keys.
 */
using System.Collections.Concurrent;
using System.Windows.Media;

namespace VeldaLin.Infrastructure {
	public static class ImageCacheStore {
		private static readonly ConcurrentDictionary<string, ImageSource> Images = new ConcurrentDictionary<string, ImageSource>();

		public static void Clear() {
			Images.Clear();
		}
	}
}
