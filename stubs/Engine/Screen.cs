// Stand-in for the Unity engine's Screen: the size of the game's window in pixels, which the screen-space
// overlay canvases cover (world space is screen pixels).
namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
