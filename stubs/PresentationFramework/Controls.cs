// Stand-in for WPF's PresentationFramework, which Mono does not have. It holds only the members
// that MainForm.InitializeWPFControls and SetStatusProgress use; nothing is drawn. On Windows the
// real assembly is used.
namespace System.Windows
{
    public struct Thickness
    {
        public Thickness(double uniformLength) { Left = Top = Right = Bottom = uniformLength; }
        public double Left, Top, Right, Bottom;
    }
}

namespace System.Windows.Controls
{
    public class ProgressBar : UIElement
    {
        public double Minimum { get; set; }
        public double Maximum { get; set; }
        public double Value { get; set; }
        public double Height { get; set; }
        public System.Windows.Media.Brush Foreground { get; set; }
        public System.Windows.Media.Brush Background { get; set; }
        public Thickness BorderThickness { get; set; }
    }
}
