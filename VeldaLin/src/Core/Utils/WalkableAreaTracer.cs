/*
 * Turns a square row-major byte mask, where nonzero means walkable, into a zone in world
 * coordinates. TraceRings walks the edges between walkable and other cells into closed rings, and
 * SignedArea splits them into the largest positive ring and its negative holes of at least
 * minHoleCells cells. The outer ring is simplified first, and the tolerance it settles on becomes
 * the floor for every hole, which draws on whatever vertex budget the outer ring left. AddRing
 * moves cell corners by the origin and the fixed region offset, then scales them to world units.
 */
using System.Collections.Generic;
using VeldaLin.Entities;
using VeldaLin.External;

namespace VeldaLin.Core.Utils {
    // Converts a walkable block mask into a CombatZone: an outer polygon and
    // optional inner polygons, in world coordinates.
    public static class WalkableAreaTracer {
        /// <summary>
        /// A region spans RegionCells cells of CellSize units, so 2048 * 16 = 32768 world units,
        /// the same span as the x &gt;&gt; 15 block index in MiniMapCatalog.
        /// </summary>
        private const int CellSize = 16;
        private const int RegionCells = 2048;
        /// <summary>
        /// AddRing subtracts DeltaCol and DeltaRow as region offsets.
        /// </summary>
        private const int DeltaCol = 20;
        private const int DeltaRow = 18;
        /// <summary>
        /// The number of halvings of the tolerance bracket in SimplifyToBudget.
        /// </summary>
        private const int BisectionSteps = 18;

        // The largest walkable ring becomes the outer zone. Every enclosed hole
        // becomes one inner zone until the requested vertex total is used. One
        // tolerance is shared by all rings, so inner zones keep the glue forced
        // by the outer simplification.
        public static WorldCombatZone Trace(WalkableAreaResult area, int maxPoints, int minHoleCells = 9) {
            if (area == null || !area.Success)
                return null;

            return Trace(area.Mask, area.Dimension, area.OriginCellX, area.OriginCellY, maxPoints, minHoleCells);
        }

        public static WorldCombatZone Trace(byte[] mask, int dimension, int originCellX, int originCellY, int maxPoints, int minHoleCells = 9) {
            // Bytes past dimension * dimension are ignored, since every index is y * dim + x.
            if (mask == null || dimension < 1 || mask.Length < dimension * dimension)
                return null;

            maxPoints = System.Math.Max(4, maxPoints);
            var rings = TraceRings(mask, dimension);
            List<Vertex> outer = null;
            double outerArea = 0;
            var holes = new List<KeyValuePair<double, List<Vertex>>>();

            // The edge winding gives outer boundaries a positive doubled area (a single cell gives
            // 2) and holes a negative one. Only the largest positive ring is kept, so smaller
            // separate islands are not used.
            foreach (var ring in rings) {
                var signed = SignedArea(ring);
                if (signed > 0) {
                    if (signed > outerArea) {
                        outerArea = signed;
                        outer = ring;
                    }
                } else if (-signed / 2 >= minHoleCells) {
                    holes.Add(new KeyValuePair<double, List<Vertex>>(-signed, ring));
                }
            }

            if (outer == null)
                return null;
            // A hole of a smaller island lies outside the outer ring. Rings share no side, so the
            // middle of a hole's first side is inside outer just when the hole is outer's own.
            holes.RemoveAll(hole => !Contains(outer, (hole.Value[0].X + hole.Value[1].X) / 2.0, (hole.Value[0].Y + hole.Value[1].Y) / 2.0));

            holes.Sort((a, b) => b.Key.CompareTo(a.Key));
            // Reserve part of the vertex budget for inner rings, while leaving
            // at least four vertices for the outer boundary.
            var innerBudget = holes.Count > 0 ? System.Math.Max(4, maxPoints * 35 / 100) : 0;
            // Example: maxPoints 100 with holes gives innerBudget 35 and outerBudget 65; without
            // holes the outer ring may use all 100.
            var outerBudget = System.Math.Max(4, maxPoints - innerBudget);
            double tolerance;
            var outerRing = SimplifyToBudget(outer, outerBudget, out tolerance);
            // Simplify always keeps vertex 0 and the vertex farthest from it, so it can return
            // only two points; the box of the unsimplified ring then takes their place.
            if (outerRing.Count < 3)
                outerRing = BoundingBox(outer);

            var world = new WorldCombatZone();
            AddRing(world.OuterZone.Points, outerRing, originCellX, originCellY);

            // Holes draw from what the outer ring actually used: if a 100-point budget's outer
            // ring simplified to 50, holes get 50.
            var remaining = maxPoints - outerRing.Count;
            foreach (var hole in holes) {
                if (remaining < 3)
                    break;
                double innerTolerance;
                // The outer tolerance is the minimum here, so no hole is simplified more finely
                // than the outer ring.
                var innerRing = SimplifyToBudget(hole.Value, remaining, out innerTolerance, tolerance);
                // A hole that can't fit the remaining count is skipped, but a later, smaller hole
                // may still fit.
                if (innerRing.Count < 3 || innerRing.Count > remaining)
                    continue;
                var zone = new Polygon();
                AddRing(zone.Points, innerRing, originCellX, originCellY);
                world.InnerZones.Add(zone);
                remaining -= innerRing.Count;
            }

            return world;
        }

        /// <summary>
        /// Example: originCellX 41000 and a corner at X 5 give (41000 + 5 - 40960) * 16 = 720.
        /// </summary>
        private static void AddRing(List<Point2D> target, List<Vertex> ring, int originCellX, int originCellY) {
            foreach (var point in ring)
                target.Add(new Point2D(
                    (originCellX + point.X - DeltaCol * RegionCells) * CellSize,
                    (originCellY + point.Y - DeltaRow * RegionCells) * CellSize));
        }

        /// <summary>
        /// Uses the same corner order as traced outer rings, so its signed area stays positive.
        /// </summary>
        private static List<Vertex> BoundingBox(List<Vertex> ring) {
            var minX = int.MaxValue;
            var minY = int.MaxValue;
            var maxX = int.MinValue;
            var maxY = int.MinValue;
            foreach (var point in ring) {
                minX = System.Math.Min(minX, point.X);
                maxX = System.Math.Max(maxX, point.X);
                minY = System.Math.Min(minY, point.Y);
                maxY = System.Math.Max(maxY, point.Y);
            }

            return new List<Vertex> {
                new Vertex(minX, minY),
                new Vertex(maxX, minY),
                new Vertex(maxX, maxY),
                new Vertex(minX, maxY)
            };
        }

        /// <summary>
        /// A corner (x, y) sits at cell (x, y)'s lowest x and y, so both values run from 0 to dim.
        /// </summary>
        private struct Vertex {
            public int X;
            public int Y;

            public Vertex(int x, int y) {
                X = x;
                Y = y;
            }
        }

        // Even-odd test for a point on no side of the ring.
        private static bool Contains(List<Vertex> ring, double x, double y) {
            var inside = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++) {
                if ((ring[i].Y > y) != (ring[j].Y > y)
                    && x < ring[j].X + (y - ring[j].Y) * (ring[i].X - ring[j].X) / (double)(ring[i].Y - ring[j].Y))
                    inside = !inside;
            }
            return inside;
        }

        // Twice the signed area; positive for the outer boundary, negative for holes.
        private static double SignedArea(List<Vertex> ring) {
            // Shoelace sum with the products taken in long. Collinear points add nothing, so
            // RemoveCollinear leaves the result unchanged.
            long sum = 0;
            for (var i = 0; i < ring.Count; i++) {
                var a = ring[i];
                var b = ring[(i + 1) % ring.Count];
                sum += (long)a.X * b.Y - (long)b.X * a.Y;
            }
            return sum;
        }

        // One-cell square boundary walk. A diagonal corner needs both following
        // cells to stay on the component (the loop edge and the hole edge), so
        // the trace pivots around that corner instead of crossing it.
        private static List<List<Vertex>> TraceRings(byte[] mask, int dim) {
            // Corners run from 0 to dim, so a stride of dim + 1 gives each corner its own key.
            var stride = dim + 1;
            var fromX = new List<int>();
            var fromY = new List<int>();
            var toX = new List<int>();
            var toY = new List<int>();
            var first = new Dictionary<int, int>();
            var second = new Dictionary<int, int>();

            // Register two outgoing corners; one at most for a simple bit-wall,
            // two for single-cell topology or a diagonal cut.
            System.Action<int, int, int, int> addEdge = (ax, ay, bx, by) => {
                int a = fromX.Count;
                fromX.Add(ax);
                fromY.Add(ay);
                toX.Add(bx);
                toY.Add(by);
                var fromKey = Key(ax, ay, stride);
                if (!first.ContainsKey(fromKey)) {
                    first[fromKey] = a;
                    return;
                }
                second[fromKey] = a;
            };

            System.Func<int, int, bool> outside = (x, y) =>
                x < 0 || y < 0 || x >= dim || y >= dim || mask[y * dim + x] == 0;

            // Each walkable cell adds one edge for each side that faces a non-walkable cell. Top
            // edges run +x, right edges +y, bottom edges -x and left edges -y, so the cell always
            // lies on the same side of its edges.
            for (var y = 0; y < dim; y++) {
                for (var x = 0; x < dim; x++) {
                    if (mask[y * dim + x] == 0)
                        continue;
                    if (outside(x, y - 1))
                        addEdge(x, y, x + 1, y);
                    if (outside(x + 1, y))
                        addEdge(x + 1, y, x + 1, y + 1);
                    if (outside(x, y + 1))
                        addEdge(x + 1, y + 1, x, y + 1);
                    if (outside(x - 1, y))
                        addEdge(x, y + 1, x, y);
                }
            }

            // Each edge is used once. A walk starts at any unvisited edge and follows the outgoing
            // edges from each end corner until it comes back to a visited edge, which closes the
            // ring.
            var visited = new bool[fromX.Count];
            var rings = new List<List<Vertex>>();
            for (var start = 0; start < fromX.Count; start++) {
                if (visited[start])
                    continue;
                var ring = new List<Vertex>();
                var next = -1;
                for (var e = start; e >= 0 && !visited[e]; e = next) {
                    visited[e] = true;
                    var dx = toX[e] - fromX[e];
                    var dy = toY[e] - fromY[e];
                    var key = Key(toX[e], toY[e], stride);
                    next = -1;
                    int candidate;
                    if (first.TryGetValue(key, out candidate) && !visited[candidate])
                        next = candidate;
                    if (second.TryGetValue(key, out candidate) && !visited[candidate]) {
                        if (next < 0) {
                            next = candidate;
                        } else {
                            // Diagonal component: keep the corner on the side
                            // whose following cell stays inside. `dx,dy` is the
                            // incoming direction.
                            var currentCross = dx * (toY[next] - fromY[next]) - dy * (toX[next] - fromX[next]);
                            var candidateCross = dx * (toY[candidate] - fromY[candidate]) - dy * (toX[candidate] - fromX[candidate]);
                            // Example: cells (0,0) and (1,1) meet at corner (1,1). Arriving
                            // downward, the westward edge scores +1 and the eastward edge -1, so
                            // the walk stays around cell (0,0) and each cell becomes its own ring.
                            next = candidateCross > currentCross ? candidate : next;
                        }
                    }
                    // A corner is recorded only where the direction changes or where the walk
                    // ends, so straight runs add no vertices.
                    if (next < 0 || toX[next] - fromX[next] != dx || toY[next] - fromY[next] != dy)
                        ring.Add(new Vertex(toX[e], toY[e]));
                }
                // The closing corner may be collinear, so pruning comes after the walk; rings left
                // with fewer than three points are dropped.
                RemoveCollinear(ring);
                if (ring.Count >= 3)
                    rings.Add(ring);
            }

            return rings;
        }

        private static void RemoveCollinear(List<Vertex> ring) {
            // Walks backward so that a removal doesn't shift the indices still to be visited, and
            // it re-reads the wrapped neighbours each time. A zero cross product also removes
            // points where the path turns back on itself.
            for (var i = ring.Count - 1; i >= 0 && ring.Count >= 3; i--) {
                var previous = ring[(i + ring.Count - 1) % ring.Count];
                var current = ring[i];
                var next = ring[(i + 1) % ring.Count];
                var cross = (long)(current.X - previous.X) * (next.Y - current.Y)
                          - (long)(current.Y - previous.Y) * (next.X - current.X);
                if (cross == 0)
                    ring.RemoveAt(i);
            }
        }

        // Binary-search one shared tolerance for the total vertex count. A hole
        // may reuse the same tolerance as the outer ring as its lower bound.
        private static List<Vertex> SimplifyToBudget(List<Vertex> ring, int budget, out double epsilon, double minEpsilon = 0) {
            // If the minimum tolerance already fits, it is returned as epsilon; with a minimum of
            // 0 the ring comes back uncut.
            epsilon = minEpsilon;
            var simplified = Simplify(ring, minEpsilon);
            if (simplified.Count <= budget)
                return simplified;

            var low = minEpsilon;
            var high = 4.0;
            // Doubling stops at 4096 whether or not the count fits.
            while (Simplify(ring, high).Count > budget && high < 4096)
                high *= 2;

            // 18 halvings shrink the bracket to about 1/262144 of its width; high only ever moves
            // to a midpoint whose result fit.
            for (var i = 0; i < BisectionSteps; i++) {
                var midpoint = (low + high) / 2;
                if (Simplify(ring, midpoint).Count > budget)
                    low = midpoint;
                else
                    high = midpoint;
            }

            epsilon = high;
            return Simplify(ring, high);
        }

        private static List<Vertex> Simplify(List<Vertex> ring, double epsilon) {
            // Returns a copy even when nothing is cut, so callers may change the result.
            if (ring.Count <= 3 || epsilon <= 0)
                return new List<Vertex>(ring);

            // Keep one stable seam vertex, then Douglas-Peucker around it.
            var keep = 0;
            long farthest = -1;
            for (var i = 1; i < ring.Count; i++) {
                long dx = ring[i].X - ring[0].X;
                long dy = ring[i].Y - ring[0].Y;
                var distance = dx * dx + dy * dy;
                if (distance > farthest) {
                    farthest = distance;
                    keep = i;
                }
            }

            var keepFlag = new bool[ring.Count];
            keepFlag[0] = true;
            keepFlag[keep] = true;
            // An explicit stack of index ranges replaces recursion; a range keeps its farthest
            // point only when that point lies more than epsilon from the chord.
            var stack = new System.Collections.Generic.Stack<int[]>();
            stack.Push(new[] { 0, keep });
            stack.Push(new[] { keep, ring.Count });
            while (stack.Count > 0) {
                var range = stack.Pop();
                var start = range[0];
                var finish = range[1];
                var a = ring[start];
                var b = ring[finish % ring.Count];
                double distance = -1;
                var split = -1;
                for (var i = start + 1; i < finish; i++) {
                    var candidate = PointToSegment(ring[i], a, b);
                    if (candidate > distance) {
                        distance = candidate;
                        split = i;
                    }
                }
                if (split < 0 || distance <= epsilon)
                    continue;
                keepFlag[split] = true;
                stack.Push(new[] { start, split });
                stack.Push(new[] { split, finish });
            }

            var simplified = new List<Vertex>();
            for (var i = 0; i < ring.Count; i++) {
                if (keepFlag[i])
                    simplified.Add(ring[i]);
            }
            return simplified;
        }

        /// <summary>
        /// Distance to the closed segment: the projection t is clamped to 0..1, and a zero-length
        /// segment falls back to plain point distance.
        /// </summary>
        private static double PointToSegment(Vertex p, Vertex a, Vertex b) {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            var length = dx * dx + dy * dy;
            if (length == 0)
                return System.Math.Sqrt((double)(p.X - a.X) * (p.X - a.X) + (double)(p.Y - a.Y) * (p.Y - a.Y));
            var t = System.Math.Max(0, System.Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / length));
            double ex = a.X + t * dx - p.X;
            double ey = a.Y + t * dy - p.Y;
            return System.Math.Sqrt(ex * ex + ey * ey);
        }

        private static int Key(int x, int y, int stride) {
            return y * stride + x;
        }
    }
}
