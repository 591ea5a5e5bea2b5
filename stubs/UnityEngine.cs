// Stand-in for Unity, the engine under the game: only the UnityEngine members that the mod calls,
// written from those calls. Not Unity's code.
namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        // Moving the left edge keeps the right edge where it is.
        public float xMin
        {
            get => x;
            set { width += x - value; x = value; }
        }

        public float yMax => y + height;
    }

    public enum TextAnchor { UpperLeft, UpperRight }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)System.Math.Round(f);
    }
}
