/*
 * Lists game window modes; Borderless and ExclusiveFullscreen alias existing values.
 */
namespace Quavefen.Platform.Games;

public enum WindowMode
{
    Windowed, BorderlessFullscreen, Fullscreen, Minimized,
    Borderless = BorderlessFullscreen, ExclusiveFullscreen = Fullscreen,
}
