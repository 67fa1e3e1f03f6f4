// Stand-in for WPF's WindowsFormsIntegration, which Mono does not have: a plain WinForms control
// that keeps its WPF child without showing it. On Windows the real assembly is used.
namespace System.Windows.Forms.Integration
{
    public class ElementHost : Control
    {
        public System.Windows.UIElement Child { get; set; }
    }
}
