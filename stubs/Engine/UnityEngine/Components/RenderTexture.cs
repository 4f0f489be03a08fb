// Engine stand-in: RenderTexture, a texture a camera draws into (nothing is drawn into it).
namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        // A blank one, where an asset of the game is not there.
        internal RenderTexture() : this(256, 32, 24)
        {
        }

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }

        // The texture that ReadPixels reads from; null is the screen.
        public static RenderTexture active { get; set; }

        public int depth { get; set; }
    }
}
