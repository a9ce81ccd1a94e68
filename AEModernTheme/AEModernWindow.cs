using System.Windows;

namespace PelraRel
{
    /// <summary>
    /// Base window of the approval screens (006). The approval code and XAML name it in the
    /// PelraRel namespace.
    /// </summary>
    public class AEModernWindow : Window
    {
    }
}
