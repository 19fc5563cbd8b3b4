using System;
using System.Collections.Generic;
using System.Threading;

namespace WorkforceHelper
{
    /// <summary>
    /// Cursor travel along a path of points, as a hand would move it, rather than a jump.
    /// </summary>
    public static class PathMotion
    {
        const int StepMs = 10;

        /// <summary>Moves along a.points ([[x, y], …]) over a.ms and says where it ended.</summary>
        public static Dictionary<string, object> Run(Dictionary<string, object> a)
        {
            long generation = Guard.Cleared(a);
            List<Native.POINT> points = Points(a);
            if (points.Count == 0) throw new HelperException("bad_request", "points must list 1 or more [x, y] pairs.");
            Native.POINT end = Travel(points, Args.Clamp(Args.Int(a, "ms", 300), 0, 5000), generation);
            var r = new Dictionary<string, object>();
            r["x"] = end.X;
            r["y"] = end.Y;
            return r;
        }

        /// <summary>Travels along path's points to (x, y), then clicks there.</summary>
        public static void ElementClick(Dictionary<string, object> path, int x, int y, string button, int count, long generation)
        {
            List<Native.POINT> points = Points(path);
            Native.POINT target;
            target.X = x;
            target.Y = y;
            points.Add(target);
            Travel(points, Args.Clamp(Args.Int(path, "ms", 300), 0, 5000), generation);
            Input.Click(x, y, button, count, generation);
        }

        static List<Native.POINT> Points(Dictionary<string, object> a)
        {
            var points = new List<Native.POINT>();
            List<object> raw = Args.List(a, "points");
            if (raw == null) return points;
            foreach (object item in raw)
            {
                List<object> pair = item as List<object>;
                if (pair == null || pair.Count != 2 || !(pair[0] is double) || !(pair[1] is double))
                    throw new HelperException("bad_request", "Each point must be [x, y].");
                Native.POINT point;
                point.X = (int)Math.Round((double)pair[0]);
                point.Y = (int)Math.Round((double)pair[1]);
                points.Add(point);
            }
            return points;
        }

        // From the cursor through each point in turn, the time shared evenly between the legs.
        static Native.POINT Travel(List<Native.POINT> points, int ms, long generation)
        {
            Native.POINT from;
            Native.GetCursorPos(out from);
            int steps = Math.Max(1, ms / StepMs / points.Count);
            foreach (Native.POINT to in points)
            {
                for (int step = 1; step <= steps; step++)
                {
                    Guard.Still(generation);
                    Input.MoveTo(from.X + (to.X - from.X) * step / steps, from.Y + (to.Y - from.Y) * step / steps);
                    if (ms > 0) Thread.Sleep(StepMs);
                }
                from = to;
            }
            return from;
        }
    }
}
