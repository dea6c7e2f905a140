/*
 * Tests whether two convex point sets overlap by building a small simplex of vertices of their
 * Minkowski difference A−B and checking whether it encloses the origin. Overlap seeds the simplex
 * with the vertex farthest along +x, then repeatedly fetches the vertex farthest along the current
 * search direction. UpdateSimplex trims the simplex to the part nearest the origin and aims the
 * next search at it, returning true once a triangle holds the origin. The simplex list is reused
 * across calls and cleared at the start of each one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ModestTree.Util
{
    public class MinkowskiDiff2d
    {
        // Needs to be instance var to avoid excess allocations
        List<Vector2> _simplex = new List<Vector2>();

        public bool Overlap(
            List<Vector2> shapeA, List<Vector2> shapeB)
        {
            _simplex.Clear();

            var a = FindMinkowskiDiffVertex(shapeA, shapeB, Vector2.right);
            PushToSimplex(ref _simplex, a);

            // The next search points from the first vertex back toward the origin.
            var d = -a;

            do
            {
                a = FindMinkowskiDiffVertex(shapeA, shapeB, d);

                // If even the farthest vertex along d does not pass the origin (dot ≤ 0), the
                // whole difference lies on one side of a line through the origin, so the shapes
                // are apart.
                if (Vector2.Dot(a, d) <= 0f)
                {
                    // Shapes are not overlapping
                    return false;
                }

                PushToSimplex(ref _simplex, a);
            } while (!UpdateSimplex(ref _simplex, ref d));

            return true;
        }

        static Vector2 FindMinkowskiDiffVertex(
            List<Vector2> shapeA, List<Vector2> shapeB, Vector2 direction)
        {
            // The farthest point of A along d minus the farthest point of B against d is the
            // farthest point of A−B along d; for example, A={(0,0),(2,0)}, B={(1,0)} and d=(1,0)
            // give (2,0)−(1,0)=(1,0).
            return FindFurthestPoint(shapeA, direction) - FindFurthestPoint(shapeB, -direction);
        }

        static Vector2 FindFurthestPoint(List<Vector2> points, Vector2 direction)
        {
            Assert.That(points != null && points.Count > 0,
                "Unable to find farthest point for a null or empty list");

            Vector2 bestPoint = Vector2.zero;
            // Starting at float.MinValue lets the first point win, and ties keep the earlier point
            // because the test is strict.
            float maxDot = float.MinValue;

            foreach (var point in points)
            {
                var dot = Vector2.Dot(point, direction);

                if (dot > maxDot)
                {
                    maxDot = dot;
                    bestPoint = point;
                }
            }

            return bestPoint;
        }

        static void PushToSimplex(ref List<Vector2> simplex, Vector2 point)
        {
            // The newest vertex goes to index 0, which the updates treat as a, and anything past
            // three is dropped from the end.
            simplex.Insert(0, point);

            while (simplex.Count > 3)
            {
                simplex.RemoveAt(simplex.Count - 1);
            }
        }

        static bool UpdateSimplex(ref List<Vector2> simplex, ref Vector2 direction)
        {
            switch (simplex.Count)
            {
                case 2:
                {
                    return UpdateSimplexLine(ref simplex, ref direction);
                }
                case 3:
                {
                    return UpdateSimplexTriangle(ref simplex, ref direction);
                }
                default:
                {
                    Assert.CreateException("Unable to update simplex; contains an invalid number of vertices");
                    return false;
                }
            }
        }

        static bool UpdateSimplexLine(ref List<Vector2> simplex, ref Vector2 direction)
        {
            Assert.That(simplex.Count == 2, "Simplex has incorrect number of vertices");

            var start = simplex[0];
            var end = simplex[1] - start;
            var toStart = -start;

            // If the origin lies past start toward the older point, keep both and search along the
            // segment's normal on the origin's side.
            if (IsSameDirection(end, toStart))
            {
                var perp = Vector2.Perpendicular(end);

                direction = IsSameDirection(perp, toStart) ? perp : -perp;

                return false;
            }

            // Typical line update
            simplex.RemoveAt(1);
            direction = toStart;
            return false;
        }

        static bool UpdateSimplexTriangle(ref List<Vector2> simplex, ref Vector2 direction)
        {
            Assert.That(simplex.Count == 3, "Simplex has incorrect number of vertices");

            var a = simplex[0];
            var b = simplex[1];
            var c = simplex[2];

            var ab = b - a;
            var ac = c - a;
            var ao = -a;

            var acPerp = Vector2.Perpendicular(ac);
            var abPerp = -Vector2.Perpendicular(ab);

            // The origin is outside edge ac; if it also lies along ac from a, keep a and c and
            // search outward from that edge.
            if (IsSameDirection(acPerp, ao))
            {
                if (IsSameDirection(ac, ao))
                {
                    simplex.RemoveAt(1);
                    direction = acPerp;
                    return false;
                }

                // Otherwise drop c and treat a and b as a line.
                simplex.RemoveAt(2);
                return UpdateSimplexLine(ref simplex, ref direction);
            }

            if (IsSameDirection(abPerp, ao))
            {
                // The origin is outside edge ab, so drop c and rerun the line case on a and b.
                simplex.RemoveAt(2);
                return UpdateSimplexLine(ref simplex, ref direction);
            }

            // Neither edge at a separates the triangle from the origin, so it is taken to contain
            // the origin and the search ends.
            return true;
        }

        static bool IsSameDirection(Vector2 lhd, Vector2 rhd)
        {
            // A zero or perpendicular result counts as a different direction.
            return Vector2.Dot(lhd, rhd) > 0f;
        }
    }
}
