using UnityEngine;

namespace NormeNia
{
    // The large map's view as arithmetic: the map image shows a window of the world texture whose
    // height is the zoom and whose width is the zoom times the image's aspect, centred on the view
    // centre; the texture spans mapSize metres with the world's origin in its middle.
    internal static class ZoomMath
    {
        /// <summary>The zoom lying percent of the way from min to max on a log scale; 50 % of 0.01 to
        /// 1 is 0.1.</summary>
        public static float ZoomAtLogPercent(float percent, float min, float max)
        {
            return min * Mathf.Pow(max / min, Mathf.Clamp01(percent / 100f));
        }

        /// <summary>The ease's time constant: after the duration 95 % of the way is covered.</summary>
        public static float Tau(float durationMs)
        {
            return durationMs / 3000f;
        }

        /// <summary>One frame of the ease from one zoom to another, on the log scale so zooming in and
        /// out feel alike; the last 0.1 % snaps, or the ease would never arrive.</summary>
        public static float Step(float from, float to, float dt, float tau)
        {
            if (tau <= 0f || from <= 0f || Mathf.Abs(Mathf.Log(to / from)) < 0.001f)
            {
                return to;
            }
            return from * Mathf.Pow(to / from, 1f - Mathf.Exp(-dt / tau));
        }

        /// <summary>The view centre that puts a world point at a normalised spot of the image.</summary>
        public static void CentreFor(float worldX, float worldZ, float normX, float normY, float aspect, float zoom, float mapSize, out float x, out float z)
        {
            x = worldX - (normX - 0.5f) * zoom * aspect * mapSize;
            z = worldZ - (normY - 0.5f) * zoom * mapSize;
        }

        /// <summary>The world point under a normalised spot of the image for a view centre.</summary>
        public static void WorldUnder(float centreX, float centreZ, float normX, float normY, float aspect, float zoom, float mapSize, out float x, out float z)
        {
            x = centreX + (normX - 0.5f) * zoom * aspect * mapSize;
            z = centreZ + (normY - 0.5f) * zoom * mapSize;
        }

        /// <summary>A view centre held where the view's half extent still fits inside the world's
        /// radius; a view wider than the world stays on its middle.</summary>
        public static void ClampToWorld(float x, float z, float halfExtent, float edge, out float cx, out float cz)
        {
            ClampPoint(x, z, Mathf.Max(0f, edge - halfExtent), out cx, out cz);
        }

        /// <summary>A point pulled in towards the world's middle to lie within edge metres of it.</summary>
        public static void ClampPoint(float x, float z, float edge, out float cx, out float cz)
        {
            float distance = Mathf.Sqrt(x * x + z * z);
            float pull = distance > edge ? edge / distance : 1f;
            cx = x * pull;
            cz = z * pull;
        }
    }
}
