// Stand-in for MaterialDesignThemes.Wpf (not served): only the PackIconKind values the view models
// name.
namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        PauseCircleOutline,
        PlayCircleOutline
    }
}
