// Stand-in for UnityEngine (host not available here): plain working behaviour written from the mod's callers.
namespace UnityEngine
{

public class Renderer : Component {}
public class MeshRenderer : Renderer {}
public class SkinnedMeshRenderer : Renderer {}
public class LineRenderer : Renderer {}
public class TrailRenderer : Renderer {}
public class MeshFilter : Component {}
public class Material : Object {}
public class Shader : Object {}
public sealed class Mesh : Object {}
public class Texture : Object {}
public sealed class Texture2D : Texture {}
public sealed class Sprite : Object {}
public sealed class Light : Behaviour {}
public sealed class Camera : Behaviour {}
public static class Resources {}
public static class ImageConversion {}
public static class Graphics {}
public sealed class GUIStyle {}
public static class GUI {}
}
