namespace WelriRia
{
    public static partial class LauncherAssets
    {
        // As imagens reais não estão no projeto: cada campo recebe um PNG 1x1 transparente em branco.
        private const string BlankPngBase64 = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR42mNgAAIAAAUAAen63NgAAAAASUVORK5CYII=";

        static LauncherAssets()
        {
            KnightBadgeBase64 = BlankPngBase64;
            MageBadgeBase64 = BlankPngBase64;
            HeaderBgBase64 = BlankPngBase64;
        }
    }
}
