// Stand-in for WPF's System.Windows.Visibility. PresentationCore does not load under Mono, and this
// enum is all that the statistics module uses of it.
namespace System.Windows
{
    public enum Visibility
    {
        Visible,
        Hidden,
        Collapsed
    }
}
