/*
 * Cuts a closed ring of line and arc segments along one cut segment and returns the closed pieces
 * as segment lists. SplitRing checks its inputs and finds where the cut crosses the ring, as pairs
 * of ring index and parameter. It breaks the ring at those crossings into sub-segments and turns
 * every crossing into a graph node. Half-edges join neighbouring nodes along the ring and along
 * the cut, and faces are traced by turning clockwise at each node. Faces whose sides have
 * outside-ring probe points, no area or too little area are dropped, and the out reject string
 * records why nothing usable came out.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using RenteVo.Generator.Features;
using RenteVo.Generator.Models;

namespace RenteVo.Generator.Geometry
{
	// Splits a closed ring of baseline segments (lines and arcs) along a cut into separate closed pieces.
	// Pieces outside the ring or smaller than MinPieceAreaMm2 are dropped; a reason is reported when no split is possible.
	public static class RingLineSplit
	{
		/// <summary>
		/// Faces whose outline area is above zero but below this are counted as small and
		/// discarded.
		/// </summary>
		public const double MinPieceAreaMm2 = 100d;
		/// <summary>
		/// Distance in mm under which two points or parameters count as the same place: hit
		/// snapping, hit merging, breakpoint thinning and the ring-closure check all use it.
		/// </summary>
		public const double PointTolMm = 0.5;
		/// <summary>
		/// Shortest length in mm accepted for the cut, a sub-segment, a gap between cut nodes or a
		/// probe direction.
		/// </summary>
		private const double MinLenMm = 0.05;
		private const double ParamEps = 1e-6;
		/// <summary>
		/// Tolerance for matching a hit's parameter to a sub-segment's start, and the boundary
		/// tolerance of the point-in-polygon probe.
		/// </summary>
		private const double ParamMatchEps = 1e-4;
		/// <summary>
		/// How far in mm to the left of a face side's midpoint FaceInsideRing places its test
		/// point.
		/// </summary>
		private const double ProbeMm = 0.5;
		/// <summary>
		/// Largest gap in mm allowed between an arc and its sampled chords when RingPolygon
		/// flattens the ring.
		/// </summary>
		private const double RingPolyTolMm = 0.02;

		/// <summary>
		/// Half-edge kinds. Integer division by 2 maps both ring kinds to 0 and both cut kinds to
		/// 1, which PartnerId uses to pair each half-edge with its twin.
		/// </summary>
		private const int EdgeRingForward = 0;
		private const int EdgeRingBack = 1;
		private const int EdgeCutForward = 2;
		private const int EdgeCutBack = 3;

		public static List<List<BaselineSegment>> SplitRingByLine(IReadOnlyList<BaselineSegment> ring, BaselinePoint2D a, BaselinePoint2D b)
		{
			// The cut is a plain line from a to b, with no segment index set.
			return SplitRing(ring, LineCut(a, b));
		}

		public static List<List<BaselineSegment>> SplitRing(IReadOnlyList<BaselineSegment> ring, BaselineSegment cut)
		{
			return SplitRing(ring, cut, out _);
		}

		/// <summary>
		/// Returns pieces and leaves reject null only when two or more pieces come out. A single
		/// piece is still returned but with reject set. Every early failure returns an empty list
		/// with a reason.
		/// </summary>
		public static List<List<BaselineSegment>> SplitRing(IReadOnlyList<BaselineSegment> ring, BaselineSegment cut, out string reject)
		{
			var pieces = new List<List<BaselineSegment>>();
			reject = null;
			if (ring == null || ring.Count < 3)
			{
				reject = "нет кольца";
				return pieces;
			}
			if (cut == null)
			{
				reject = "нет разреза";
				return pieces;
			}
			double cutLen = CutLength(cut);
			if (cutLen < MinLenMm)
			{
				reject = "нулевая длина";
				return pieces;
			}
			List<Hit> hits = CollectHits(ring, cut, cutLen);
			if (hits == null)
			{
				reject = "пересечения вне нарисованного";
				return pieces;
			}
			if (hits.Count < 2)
			{
				reject = $"пересечений: {hits.Count}";
				return pieces;
			}
			// A cut that ends inside the ring crosses its boundary an odd number of times, and no
			// closed faces can then be paired up.
			if (hits.Count % 2 != 0)
			{
				reject = $"нечётное число пересечений: {hits.Count}";
				return pieces;
			}
			List<Sub> subs = BuildSubSegments(ring, hits);
			if (subs.Count < 2)
			{
				reject = "не собралась сетка";
				return pieces;
			}
			// Checks only that the last sub-segment's end meets the first one's start within
			// PointTolMm. The ring's interior joints are not checked.
			if (!IsClosedCycle(subs))
			{
				reject = "кольцо не замкнуто";
				return pieces;
			}

			// Each hit becomes a node placed at the start of the sub-segment that begins at its
			// parameter. NormalizeToSubStart moved every hit to a sub-segment start so this lookup
			// can succeed.
			int nodeCount = hits.Count;
			int[] hitSub = new int[nodeCount];
			var nodes = new (double, double)[nodeCount];
			for (int i = 0; i < nodeCount; i++)
			{
				// Fails when BuildSubSegments thinned the hit's parameter into a neighbouring
				// breakpoint, so that no sub-segment starts there.
				hitSub[i] = FindSub(subs, hits[i]);
				if (hitSub[i] < 0)
				{
					reject = $"не найден кус для пересечения {i}";
					return pieces;
				}
				nodes[i] = SubPoint(subs[hitSub[i]], false);
			}

			// The flattened ring is used only to test which traced faces lie inside the material.
			List<(double, double)> ringPoly = RingPolygon(ring);
			double smallArea = 0d;
			int outsideCount = 0;
			int smallCount = 0;
			int brokenCount = 0;
			foreach (List<BaselineSegment> face in WalkFaces(subs, hitSub, nodes, cut, ringPoly))
			{
				// Each face is flattened with 24 steps for arcs before measuring, so the area is
				// approximate for curved sides.
				List<(double, double)> outline = PolygonOperations.EnsureClosedCopy(ArcPolygonClip.OutlineFromSegments(face, 24), ParamEps, 3);
				if (outline == null || outline.Count < 4)
				{
					brokenCount++;
					continue;
				}
				double area = PolygonOperations.PolygonArea(outline);
				// A face whose computed area is zero or negative is counted as outside and never
				// returned.
				if (area <= 0d)
				{
					outsideCount++;
				}
				else if (area < MinPieceAreaMm2)
				{
					smallCount++;
					smallArea += area;
				}
				else
				{
					pieces.Add(face);
				}
			}

			if (pieces.Count == 0)
			{
				// Reasons are tried in a fixed order: unbuildable outlines, then too-small pieces
				// with their total area, then outside faces, then no faces at all.
				reject = brokenCount > 0
					? "не собрались грани"
					: smallCount > 0
						? $"все куски меньше {MinPieceAreaMm2:0} мм² (сумма {smallArea:0})"
						: outsideCount > 0
							? "все грани вне материала"
							: "граней нет";
			}
			else if (pieces.Count < 2)
			{
				reject = "получился один кусок";
			}
			return pieces;
		}

		private static List<Hit> CollectHits(IReadOnlyList<BaselineSegment> ring, BaselineSegment cut, double cutLen)
		{
			// Cut parameter slack equal to PointTolMm. For example, a 100 mm cut gives 0.005, so
			// crossings up to 0.5 mm past either end of the cut still count.
			double cutTol = PointTolMm / cutLen;
			var hits = new List<Hit>();
			for (int i = 0; i < ring.Count; i++)
			{
				BaselineSegment seg = ring[i];
				if (seg == null)
					continue;
				List<(double, double)> points = ArcPolygonClip.Intersect(seg, cut);
				if (points == null || points.Count == 0)
					continue;
				// End snapping tolerance as a parameter. For example, a 20 mm segment gives 0.025,
				// so t = 0.02 snaps to 0.
				double endTol = Math.Max(ParamEps, PointTolMm / SegLength(seg));
				foreach ((double, double) p in points)
				{
					double t = ArcPolygonClip.Param(seg, p.Item1, p.Item2);
					// Slack of 1e-6 lets points at segment ends through; values within PointTolMm of
					// an end are then snapped to exactly 0 or 1.
					if (t < -ParamEps || t > 1.000001)
						continue;
					double u = ArcPolygonClip.Param(cut, p.Item1, p.Item2);
					// Points outside the cut's span are dropped, and so are grazing contacts where
					// both directions are parallel, so a touch does not count as a crossing.
					if (u < -cutTol || u > 1d + cutTol || IsTangential(seg, p, cut))
						continue;
					if (t < endTol)
						t = 0d;
					else if (t > 1d - endTol)
						t = 1d;
					hits.Add(new Hit { Seg = i, T = t });
				}
			}
			// Hits at a segment's end are moved to the start of the next segment, wrapping from
			// the last segment to segment 0. After this every hit is a sub-segment start.
			NormalizeToSubStart(hits, ring.Count);
			// Ring order (segment, then parameter) is the order in which nodes are linked along
			// the ring and compared in MergeHits.
			hits.Sort((x, y) => x.Seg != y.Seg ? x.Seg.CompareTo(y.Seg) : x.T.CompareTo(y.T));
			return MergeHits(ring, hits);
		}

		/// <summary>
		/// Compares the sine of the angle between the two directions, which is the cross product
		/// over the product of lengths, with 1e-7. A zero direction on either side is never
		/// tangential.
		/// </summary>
		private static bool IsTangential(BaselineSegment ringSeg, (double, double) p, BaselineSegment cut)
		{
			(double, double) ringDir = DirectionAt(ringSeg, p);
			(double, double) cutDir = DirectionAt(cut, p);
			double cross = Math.Abs(cutDir.Item1 * ringDir.Item2 - cutDir.Item2 * ringDir.Item1);
			double norms = Math.Sqrt(cutDir.Item1 * cutDir.Item1 + cutDir.Item2 * cutDir.Item2) * Math.Sqrt(ringDir.Item1 * ringDir.Item1 + ringDir.Item2 * ringDir.Item2);
			return norms > 1e-9 && cross / norms < 1e-7;
		}

		/// <summary>
		/// For a line this is the unnormalized start-to-end vector. For an arc it is the unit
		/// tangent at p in the arc's direction of travel: (-sin, cos) when counterclockwise,
		/// negated when clockwise. Returns (0, 0) when the geometry cannot be read.
		/// </summary>
		private static (double, double) DirectionAt(BaselineSegment seg, (double, double) p)
		{
			if (seg == null)
				return (0d, 0d);
			if (!ArcPolygonClip.IsArc(seg))
			{
				if (!ArcPolygonClip.TryEnds(seg, out double x0, out double y0, out double x1, out double y1))
					return (0d, 0d);
				return (x1 - x0, y1 - y0);
			}
			ArcSegment arc = JsonSerializer.Deserialize<ArcSegment>(seg.Geometry);
			if (arc == null || arc.Radius < ParamEps)
				return (0d, 0d);
			double angle = Math.Atan2(p.Item2 - arc.Center.Y, p.Item1 - arc.Center.X);
			if (string.Equals(arc.Direction, "clockwise", StringComparison.OrdinalIgnoreCase))
				return (Math.Sin(angle), -Math.Cos(angle));
			return (-Math.Sin(angle), Math.Cos(angle));
		}

		private static void NormalizeToSubStart(List<Hit> hits, int ringCount)
		{
			for (int i = 0; i < hits.Count; i++)
			{
				// Written as a negated comparison, so a NaN parameter is also moved to the next
				// segment's start. Example: on a 4-segment ring, a hit on segment 3 at T = 1
				// becomes segment 0 at T = 0.
				if (!(hits[i].T <= 0.999999))
					hits[i] = new Hit { Seg = (hits[i].Seg + 1) % ringCount, T = 0d };
			}
		}

		private static List<Hit> MergeHits(IReadOnlyList<BaselineSegment> ring, List<Hit> hits)
		{
			var merged = new List<Hit>();
			foreach (Hit hit in hits)
			{
				if (merged.Count > 0)
				{
					Hit last = merged[merged.Count - 1];
					// A cut passing through a shared vertex gives the same point from both
					// neighbouring segments. After normalization both sit at T = 0 on one segment,
					// and this rule keeps only the first. Hits closer than PointTolMm along one
					// segment merge the same way.
					if (last.Seg == hit.Seg && ParamGap(ring[last.Seg], last.T, hit.T) < PointTolMm)
						continue;
					if (hit.Seg == last.Seg + 1 && last.T > 0.999999 && hit.T < ParamEps)
					{
						last.T = 1d;
						merged[merged.Count - 1] = last;
						continue;
					}
				}
				merged.Add(hit);
			}
			if (merged.Count > 1 && merged[0].Seg == 0 && merged[0].T < ParamEps && merged[merged.Count - 1].T > 0.999999)
			{
				Hit tail = merged[merged.Count - 1];
				tail.T = 0d;
				merged[merged.Count - 1] = tail;
				merged.RemoveAt(0);
			}
			return merged;
		}

		/// <summary>
		/// For each ring segment, the breakpoints 0, 1 and its hit parameters are sorted and
		/// thinned. A breakpoint within PointTolMm, measured along the segment, of the last kept
		/// one is dropped. Pieces under MinLenMm are skipped, and each remaining piece is rebuilt
		/// from the points at its two parameters. Subs come out in ring order and record their
		/// owner and start parameter for FindSub.
		/// </summary>
		private static List<Sub> BuildSubSegments(IReadOnlyList<BaselineSegment> ring, List<Hit> hits)
		{
			var subs = new List<Sub>();
			for (int i = 0; i < ring.Count; i++)
			{
				BaselineSegment seg = ring[i];
				if (seg == null)
					continue;
				double len = SegLength(seg);
				var cuts = new List<double> { 0d, 1d };
				foreach (Hit hit in hits)
				{
					if (hit.Seg == i)
						cuts.Add(hit.T);
				}
				cuts.Sort();
				var kept = new List<double> { cuts[0] };
				for (int j = 1; j < cuts.Count; j++)
				{
					if (!((cuts[j] - kept[kept.Count - 1]) * len < PointTolMm))
						kept.Add(cuts[j]);
				}
				for (int j = 0; j + 1 < kept.Count; j++)
				{
					if ((kept[j + 1] - kept[j]) * len < MinLenMm)
						continue;
					subs.Add(new Sub
					{
						Owner = i,
						T0 = kept[j],
						Seg = Rebuild(seg, ArcPolygonClip.AtParam(seg, kept[j]), ArcPolygonClip.AtParam(seg, kept[j + 1]))
					});
				}
			}
			return subs;
		}

		private static bool IsClosedCycle(List<Sub> subs)
		{
			return Dist(SubPoint(subs[subs.Count - 1], true), SubPoint(subs[0], false)) < PointTolMm;
		}

		/// <summary>
		/// Linear search. Returns the first sub whose owner and start parameter (within 1e-4) match
		/// the hit, or -1.
		/// </summary>
		private static int FindSub(List<Sub> subs, Hit hit)
		{
			for (int i = 0; i < subs.Count; i++)
			{
				if (subs[i].Owner == hit.Seg && Math.Abs(subs[i].T0 - hit.T) < ParamMatchEps)
					return i;
			}
			return -1;
		}

		/// <summary>
		/// Traces faces of the planar graph. From each unused half-edge, go to its target node,
		/// take the twin's leaving angle there, and continue with the next outgoing half-edge
		/// clockwise from it. The guard caps a walk at edges.Count + 1 steps. Walks of fewer than
		/// two half-edges are dropped, and the rest are assembled and kept only if inside the ring.
		/// </summary>
		private static List<List<BaselineSegment>> WalkFaces(List<Sub> subs, int[] hitSub, (double, double)[] nodes, BaselineSegment cut, List<(double, double)> ringPoly)
		{
			int nodeCount = nodes.Length;
			var faces = new List<List<BaselineSegment>>();
			List<HalfEdge> edges = BuildHalfEdges(subs, hitSub, nodes, cut);
			if (edges == null)
				return faces;

			var outgoing = new List<HalfEdge>[nodeCount];
			for (int i = 0; i < nodeCount; i++)
				outgoing[i] = new List<HalfEdge>();
			foreach (HalfEdge edge in edges)
				outgoing[edge.From].Add(edge);
			foreach (List<HalfEdge> rotation in outgoing)
				rotation.Sort((p, q) => p.Angle.CompareTo(q.Angle));

			var used = new bool[edges.Count];
			for (int start = 0; start < edges.Count; start++)
			{
				if (used[start])
					continue;
				var walk = new List<HalfEdge>();
				HalfEdge edge = edges[start];
				for (int guard = 0; guard <= edges.Count && !used[edge.Id]; guard++)
				{
					walk.Add(edge);
					used[edge.Id] = true;
					HalfEdge partner = edges[PartnerId(edges, edge)];
					HalfEdge next = NextClockwise(outgoing[edge.To], partner.Angle);
					if (next == null)
						break;
					edge = next;
				}
				if (walk.Count < 2)
					continue;
				List<BaselineSegment> face = Assemble(walk, subs, hitSub, nodes, cut);
				if (FaceInsideRing(face, ringPoly))
					faces.Add(face);
			}
			return faces;
		}

		/// <summary>
		/// Places a probe ProbeMm to the left of each side's midpoint, using the left normal (-dy,
		/// dx). The face is rejected as soon as one probe falls outside the ring polygon. Sides
		/// with a direction shorter than MinLenMm are skipped, and a missing or degenerate ring
		/// polygon accepts every face.
		/// </summary>
		private static bool FaceInsideRing(List<BaselineSegment> face, List<(double, double)> ringPoly)
		{
			if (ringPoly == null || ringPoly.Count < 4)
				return true;
			foreach (BaselineSegment seg in face)
			{
				if (seg == null)
					continue;
				(double, double) mid = MidPoint(seg);
				(double, double) dir = MidDirection(seg);
				double len = Math.Sqrt(dir.Item1 * dir.Item1 + dir.Item2 * dir.Item2);
				if (len < MinLenMm)
					continue;
				double probeX = mid.Item1 - dir.Item2 / len * ProbeMm;
				double probeY = mid.Item2 + dir.Item1 / len * ProbeMm;
				if (!PolygonOperations.PointInPolygonOrOnBoundary(ringPoly, probeX, probeY, ParamMatchEps))
					return false;
			}
			return true;
		}

		private static (double, double) MidPoint(BaselineSegment seg)
		{
			return ArcPolygonClip.AtParam(seg, 0.5);
		}

		/// <summary>
		/// Tangent at the midpoint: the end-to-end vector for lines, and the unit tangent along the
		/// travel direction for arcs. Unreadable arcs fall back to the chord.
		/// </summary>
		private static (double, double) MidDirection(BaselineSegment seg)
		{
			if (!ArcPolygonClip.TryEnds(seg, out double x0, out double y0, out double x1, out double y1))
				return (0d, 0d);
			if (!ArcPolygonClip.IsArc(seg))
				return (x1 - x0, y1 - y0);
			ArcSegment arc = JsonSerializer.Deserialize<ArcSegment>(seg.Geometry);
			if (arc == null || arc.Radius < ParamEps)
				return (x1 - x0, y1 - y0);
			(double, double) mid = ArcPolygonClip.AtParam(seg, 0.5);
			double angle = Math.Atan2(mid.Item2 - arc.Center.Y, mid.Item1 - arc.Center.X);
			if (string.Equals(arc.Direction, "clockwise", StringComparison.OrdinalIgnoreCase))
				return (Math.Sin(angle), -Math.Cos(angle));
			return (-Math.Sin(angle), Math.Cos(angle));
		}

		/// <summary>
		/// Ring half-edges join node i to node i+1 cyclically, in both directions, with Index i.
		/// Cut half-edges join nodes that are neighbours in cut-parameter order, with Index k. For
		/// example, cut parameters 0.2, 0.4, 0.6 and 0.8 give spans 0.2–0.4, 0.4–0.6 and 0.6–0.8.
		/// Spans that run outside a concave ring are included too, and FaceInsideRing filters them
		/// out. Any degenerate step returns null, which yields no faces.
		/// </summary>
		private static List<HalfEdge> BuildHalfEdges(List<Sub> subs, int[] hitSub, (double, double)[] nodes, BaselineSegment cut)
		{
			int nodeCount = nodes.Length;
			var edges = new List<HalfEdge>();
			for (int i = 0; i < nodeCount; i++)
			{
				int next = (i + 1) % nodeCount;
				if (hitSub[i] == hitSub[next])
					return null;
				(double, double)? forward = ArcStep(subs, hitSub[i], nodes[i]);
				(double, double)? back = ArcStepBack(subs, hitSub[next], nodes[next]);
				if (!forward.HasValue || !back.HasValue)
					return null;
				AddEdge(edges, i, next, EdgeRingForward, i, forward.Value.Item1, forward.Value.Item2, 0d, 0d);
				AddEdge(edges, next, i, EdgeRingBack, i, back.Value.Item1, back.Value.Item2, 0d, 0d);
			}

			int[] order = new int[nodeCount];
			double[] cutT = new double[nodeCount];
			for (int i = 0; i < nodeCount; i++)
			{
				order[i] = i;
				cutT[i] = ArcPolygonClip.Param(cut, nodes[i].Item1, nodes[i].Item2);
			}
			Array.Sort(order, (p, q) => cutT[p].CompareTo(cutT[q]));

			for (int k = 0; k + 1 < nodeCount; k++)
			{
				int from = order[k];
				int to = order[k + 1];
				// Two crossings this close along the cut would give a zero-length cut edge.
				if (Dist(nodes[from], nodes[to]) < MinLenMm)
					return null;
				(double, double)? forward = CutStep(cut, cutT[from], true);
				(double, double)? back = CutStep(cut, cutT[to], false);
				if (!forward.HasValue || !back.HasValue)
					return null;
				AddEdge(edges, from, to, EdgeCutForward, k, forward.Value.Item1, forward.Value.Item2, cutT[from], cutT[to]);
				AddEdge(edges, to, from, EdgeCutBack, k, back.Value.Item1, back.Value.Item2, cutT[to], cutT[from]);
			}
			return edges;
		}

		/// <summary>
		/// A straight cut has one direction for the whole span, reversed for back edges. For an arc
		/// the unit tangent at t is used: sign −1 gives (sin, −cos) for a clockwise arc walked
		/// forward, matching DirectionAt, and sign +1 gives (−sin, cos) for a counterclockwise one.
		/// Back edges flip the sign.
		/// </summary>
		private static (double, double)? CutStep(BaselineSegment cut, double t, bool forward)
		{
			if (!ArcPolygonClip.TryEnds(cut, out double x0, out double y0, out double x1, out double y1))
				return null;
			if (!ArcPolygonClip.IsArc(cut))
				return forward ? (x1 - x0, y1 - y0) : (x0 - x1, y0 - y1);
			ArcSegment arc = JsonSerializer.Deserialize<ArcSegment>(cut.Geometry);
			if (arc == null || arc.Radius < ParamEps)
				return null;
			(double, double) p = ArcPolygonClip.AtParam(cut, t);
			double angle = Math.Atan2(p.Item2 - arc.Center.Y, p.Item1 - arc.Center.X);
			double sign = string.Equals(arc.Direction, "clockwise", StringComparison.OrdinalIgnoreCase) != forward ? 1d : -1d;
			return (-Math.Sin(angle) * sign, Math.Cos(angle) * sign);
		}

		private static void AddEdge(List<HalfEdge> edges, int from, int to, int kind, int index, double dx, double dy, double t0, double t1)
		{
			edges.Add(new HalfEdge
			{
				Id = edges.Count,
				From = from,
				To = to,
				Kind = kind,
				Index = index,
				T0 = t0,
				T1 = t1,
				Angle = Math.Atan2(dy, dx)
			});
		}

		/// <summary>
		/// Linear search for the half-edge running the other way in the same family with the same
		/// Index. Falls back to the edge itself if there is none.
		/// </summary>
		private static int PartnerId(List<HalfEdge> edges, HalfEdge edge)
		{
			foreach (HalfEdge other in edges)
			{
				if (other.From == edge.To && other.To == edge.From && other.Kind / 2 == edge.Kind / 2 && other.Index == edge.Index)
					return other.Id;
			}
			return edge.Id;
		}

		/// <summary>
		/// Picks the outgoing edge with the largest angle strictly below the given one, wrapping to
		/// the largest angle overall. Example: angles −2, 0.5 and 2 with input 1 give 0.5; input
		/// −2.5 gives 2. The twin itself is excluded unless it is the only edge, where the wrap
		/// returns it.
		/// </summary>
		private static HalfEdge NextClockwise(List<HalfEdge> rotation, double angle)
		{
			HalfEdge best = null;
			foreach (HalfEdge edge in rotation)
			{
				if (edge.Angle >= angle)
					continue;
				if (best == null || edge.Angle > best.Angle)
					best = edge;
			}
			if (best != null)
				return best;
			return rotation.Count > 0 ? rotation[rotation.Count - 1] : null;
		}

		private static (double, double)? ArcStep(List<Sub> subs, int fromSub, (double, double) node)
		{
			return Direction(subs, fromSub, true, node);
		}

		private static (double, double)? ArcStepBack(List<Sub> subs, int endSub, (double, double) node)
		{
			// The sub-segment just before the one starting at the node, wrapping at index 0, is
			// the one ending at the node.
			return Direction(subs, (endSub - 1 + subs.Count) % subs.Count, false, node);
		}

		/// <summary>
		/// For lines, this is the vector from the node to the sub-segment's far end: its end when
		/// forward, or its start when backward. For arcs it is the tangent at the node, negated
		/// when backward. Returns null when that point lies within MinLenMm of the node.
		/// </summary>
		private static (double, double)? Direction(List<Sub> subs, int sub, bool forward, (double, double) node)
		{
			if (subs == null || sub < 0 || sub >= subs.Count)
				return null;
			(double, double) p = SubPoint(subs[sub], forward);
			if (Dist(p, node) < MinLenMm)
				return null;
			if (!ArcPolygonClip.IsArc(subs[sub].Seg))
				return (p.Item1 - node.Item1, p.Item2 - node.Item2);
			(double, double) d = DirectionAt(subs[sub].Seg, node);
			return forward ? d : (-d.Item1, -d.Item2);
		}

		/// <summary>
		/// Ring half-edges expand into runs of sub-segments between their two nodes. Cut half-edges
		/// become one cut piece between T0 and T1, reversed for back edges. Cut pieces take their
		/// position in the face as index.
		/// </summary>
		private static List<BaselineSegment> Assemble(List<HalfEdge> walk, List<Sub> subs, int[] hitSub, (double, double)[] nodes, BaselineSegment cut)
		{
			var face = new List<BaselineSegment>();
			foreach (HalfEdge edge in walk)
			{
				switch (edge.Kind)
				{
					case EdgeRingForward:
						AppendRun(face, subs, hitSub[edge.Index], hitSub[(edge.Index + 1) % hitSub.Length], true);
						break;
					case EdgeRingBack:
						AppendRun(face, subs, hitSub[edge.Index], hitSub[(edge.Index + 1) % hitSub.Length], false);
						break;
					default:
						face.Add(CutPiece(cut, edge.T0, edge.T1, edge.Kind == EdgeCutBack, face.Count));
						break;
				}
			}
			return face;
		}

		private static BaselineSegment CutPiece(BaselineSegment cut, double t0, double t1, bool reverse, int index)
		{
			return Rebuild(cut, ArcPolygonClip.AtParam(cut, t0), ArcPolygonClip.AtParam(cut, t1), reverse, index);
		}

		/// <summary>
		/// Collects sub indices cyclically from fromSub up to but not including toSub. For example,
		/// with six subs, 4 to 1 gives 4, 5, 0. For a backward run the order is reversed, and each
		/// piece is rebuilt with swapped ends and a flipped arc direction while keeping its own
		/// Index.
		/// </summary>
		private static void AppendRun(List<BaselineSegment> dst, List<Sub> subs, int fromSub, int toSub, bool forward)
		{
			var run = new List<int>();
			for (int i = fromSub, guard = 0; guard <= subs.Count && i != toSub; i = (i + 1) % subs.Count, guard++)
				run.Add(i);
			if (!forward)
				run.Reverse();
			foreach (int i in run)
			{
				BaselineSegment seg = subs[i].Seg;
				if (!forward)
				{
					if (!ArcPolygonClip.TryEnds(seg, out double x0, out double y0, out double x1, out double y1))
						continue;
					seg = Rebuild(seg, (x1, y1), (x0, y0), true, seg.Index);
				}
				dst.Add(seg);
			}
		}

		private static BaselineSegment Rebuild(BaselineSegment src, (double, double) a, (double, double) b)
		{
			return Rebuild(src, a, b, false, src.Index);
		}

		/// <summary>
		/// An arc keeps its centre and radius, so a and b are expected to lie on its circle. The
		/// endpoints and sweep are replaced and the length is recomputed as radius times sweep.
		/// Non-arcs and unreadable arcs become straight lines from a to b.
		/// </summary>
		private static BaselineSegment Rebuild(BaselineSegment src, (double, double) a, (double, double) b, bool reverse, int index)
		{
			if (ArcPolygonClip.IsArc(src))
			{
				ArcSegment arc = JsonSerializer.Deserialize<ArcSegment>(src.Geometry);
				if (arc != null && arc.Radius > ParamEps)
				{
					arc.Start = Pt(a);
					arc.End = Pt(b);
					if (reverse)
						arc.Direction = string.Equals(arc.Direction, "clockwise", StringComparison.OrdinalIgnoreCase) ? "counterclockwise" : "clockwise";
					arc.ArcAngleRadians = PolygonContourProcessor.ArcSweepRadians(arc);
					return new BaselineSegment
					{
						Type = "arc",
						Geometry = JsonSerializer.SerializeToElement(arc),
						Length = arc.Radius * arc.ArcAngleRadians,
						Index = index
					};
				}
			}
			return LineSeg(a, b, index);
		}

		private static BaselineSegment LineSeg((double, double) a, (double, double) b, int index)
		{
			double len = Dist(a, b);
			return new BaselineSegment
			{
				Type = "line",
				Geometry = JsonSerializer.SerializeToElement(new LineSegment { Start = Pt(a), End = Pt(b), Length = len, Type = "line" }),
				Length = len,
				Index = index
			};
		}

		/// <summary>
		/// Picks a step count so that the chord sagitta, about r·θ²/8, stays within RingPolyTolMm.
		/// Each arc's sweep is capped at π/2, and the largest need is used, between 24 and 512.
		/// Example: r = 100 and a sweep of π/2 give π/4 · √(100/0.04) ≈ 39.3, so 40 steps.
		/// </summary>
		private static List<(double, double)> RingPolygon(IReadOnlyList<BaselineSegment> ring)
		{
			int steps = 24;
			foreach (BaselineSegment seg in ring)
			{
				if (seg == null || !ArcPolygonClip.IsArc(seg))
					continue;
				ArcSegment arc = JsonSerializer.Deserialize<ArcSegment>(seg.Geometry);
				if (arc == null || arc.Radius < ParamEps)
					continue;
				double sweep = Math.Min(Math.Abs(PolygonContourProcessor.ArcSweepRadians(arc)), Math.PI / 2d);
				if (sweep < 1e-9)
					continue;
				int needed = (int)Math.Ceiling(sweep / 2d * Math.Sqrt(arc.Radius / (2d * RingPolyTolMm)));
				if (needed > steps)
					steps = needed;
			}
			if (steps > 512)
				steps = 512;
			return PolygonOperations.EnsureClosedCopy(ArcPolygonClip.OutlineFromSegments(ring, steps), ParamEps, 3);
		}

		private static (double, double) SubPoint(Sub sub, bool end)
		{
			if (!ArcPolygonClip.TryEnds(sub.Seg, out double x0, out double y0, out double x1, out double y1))
				return (0d, 0d);
			return end ? (x1, y1) : (x0, y0);
		}

		/// <summary>
		/// Uses the stored length when it exceeds MinLenMm. Otherwise it uses the straight distance
		/// between the ends, which for an arc is its chord.
		/// </summary>
		private static double SegLength(BaselineSegment seg)
		{
			if (seg == null)
				return 0d;
			if (seg.Length > MinLenMm)
				return seg.Length;
			if (!ArcPolygonClip.TryEnds(seg, out double x0, out double y0, out double x1, out double y1))
				return 0d;
			return Dist((x0, y0), (x1, y1));
		}

		private static double ParamGap(BaselineSegment seg, double a, double b)
		{
			// Converts a parameter gap to mm. For example, 0.01 on a 40 mm segment is 0.4 mm,
			// under PointTolMm.
			return Math.Abs(a - b) * SegLength(seg);
		}

		public static BaselineSegment LineCut(BaselinePoint2D a, BaselinePoint2D b)
		{
			double len = Dist(a, b);
			return new BaselineSegment
			{
				Type = "line",
				Geometry = JsonSerializer.SerializeToElement(new LineSegment { Start = a, End = b, Length = len, Type = "line" }),
				Length = len
			};
		}

		private static double CutLength(BaselineSegment cut)
		{
			if (cut == null)
				return 0d;
			if (cut.Length > MinLenMm)
				return cut.Length;
			if (!ArcPolygonClip.TryEnds(cut, out double x0, out double y0, out double x1, out double y1))
				return 0d;
			return Dist((x0, y0), (x1, y1));
		}

		private static BaselinePoint2D Pt((double, double) p)
		{
			return new BaselinePoint2D { X = p.Item1, Y = p.Item2 };
		}

		private static double Dist((double, double) a, (double, double) b)
		{
			double dx = a.Item1 - b.Item1;
			double dy = a.Item2 - b.Item2;
			return Math.Sqrt(dx * dx + dy * dy);
		}

		private static double Dist(BaselinePoint2D a, BaselinePoint2D b)
		{
			double dx = a.X - b.X;
			double dy = a.Y - b.Y;
			return Math.Sqrt(dx * dx + dy * dy);
		}

		/// <summary>
		/// A piece of one ring segment: Owner is its ring index and T0 the parameter where it
		/// starts on that segment.
		/// </summary>
		private sealed class Sub
		{
			public BaselineSegment Seg;
			public int Owner;
			public double T0;
		}

		/// <summary>
		/// From and To are node indices, and Angle is the leaving direction at From. Index is the
		/// ring node i for ring edges and the rank k in cut order for cut edges. T0 and T1 are cut
		/// parameters and stay zero for ring edges.
		/// </summary>
		private sealed class HalfEdge
		{
			public int Id;
			public int From;
			public int To;
			public int Kind;
			public int Index;
			public double T0;
			public double T1;
			public double Angle;
		}

		/// <summary>
		/// A crossing, given by its ring segment index and parameter on that segment.
		/// </summary>
		private struct Hit
		{
			public int Seg;
			public double T;
		}
	}
}
