/*
 * Turns three Base64 text fields into images on demand: each getter decodes its field to bytes,
 * wraps them in a memory stream and has System.Drawing parse the image.
 */
using System;
using System.Drawing;
using System.IO;

namespace WelriRia
{
    public static partial class LauncherAssets
    {
        // Base64 Encoded Images

        public static readonly string KnightBadgeBase64;

        public static readonly string MageBadgeBase64;

        public static readonly string HeaderBgBase64;

        // --- DECODER METHODS ---

        public static Image GetKnightBadge() {
            // A null field throws ArgumentNullException and malformed Base64 throws
            // FormatException here, before any image parsing.
            byte[] imageBytes = Convert.FromBase64String(KnightBadgeBase64);
            // Bytes that are not a recognised image format make Image.FromStream throw
            // ArgumentException.
            using (var ms = new MemoryStream(imageBytes)) { return Image.FromStream(ms); }
        }

        public static Image GetMageBadge() {
            byte[] imageBytes = Convert.FromBase64String(MageBadgeBase64);
            using (var ms = new MemoryStream(imageBytes)) { return Image.FromStream(ms); }
        }

        public static Image GetHeaderBg() {
            byte[] imageBytes = Convert.FromBase64String(HeaderBgBase64);
            using (var ms = new MemoryStream(imageBytes)) { return Image.FromStream(ms); }
        }
    }
}
