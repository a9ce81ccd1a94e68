namespace PelraRel
{
    /// <summary>
    /// The host's main window, which ApprovalRequest only keeps a reference to.
    /// </summary>
    public class MainWindow
    {
    }
}
