// Stand-in for Unity's asset types. Art is not here: each is a blank, named placeholder; other parts of the engine stand-in add the members the game calls.
namespace UnityEngine
{
    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public sealed partial class Texture2D : Texture
    {
        public Texture2D() { }
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public sealed partial class Sprite : Object
    {
        public Texture2D texture { get; internal set; }
        public Rect rect { get; internal set; }
    }

    public partial class Shader : Object { }
    public partial class Material : Object { }
    public sealed partial class Mesh : Object { }
    public sealed partial class AudioClip : Object { }
}
