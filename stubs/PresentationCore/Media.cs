// Stand-in for WPF's PresentationCore, which Mono does not have. It holds only the members that
// MainForm.InitializeWPFControls uses; nothing is drawn. On Windows the real assembly is used.
namespace System.Windows
{
    public class UIElement
    {
    }
}

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A, R, G, B;

        public static Color FromRgb(byte r, byte g, byte b)
        {
            return new Color { A = 255, R = r, G = g, B = b };
        }
    }

    public abstract class Brush
    {
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
    }
}
