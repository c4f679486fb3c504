// Stand-in for the Windows App SDK's Microsoft.UI colour helper.
using Windows.UI;

namespace Microsoft.UI;

public static class ColorHelper
{
    public static Color FromArgb(byte a, byte r, byte g, byte b) => new(a, r, g, b);
}
