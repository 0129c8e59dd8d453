using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace RenteVo.Generator.Geometry;

/// <summary>
/// Операции с полигонами для модуля формирования стен и плит
/// </summary>
public static partial class PolygonOperations
{
	/// <summary>
	/// Первичный интервал X секущей линии (горизонталь при заданных границах Y).
	/// P = G ∩ Z, где Z — закрытый прямоугольник с теми же X и заданными Y.
	/// При нескольких компонентах берётся компонента максимальной площади.
	/// </summary>
	private static bool TryGetPrimarySliceBoundsX(
		List<(double X, double Y)> poly,
		double yMin, double yMax, double xLo, double xHi,
		out double sliceMinX, out double sliceMaxX)
	{
		sliceMinX = sliceMaxX = 0;
		if (poly == null || poly.Count < 3 || yMax <= yMin + EnsureClosedToleranceStrict)
			return false;
		var clip = RectToClosedPolygon(xLo, yMin, xHi, yMax);
		// The subject must be a closed ring with at least 3 distinct vertices plus the closing
		// point, hence the Count < 4 check below.
		var subject = EnsureClosedCopy(poly, EnsureClosedToleranceLoose, 3);
		if (subject == null || subject.Count < 4)
			return false;
		var inter = IntersectPolygonWithPolygon(subject, clip);
		if (inter == null || inter.Count == 0)
			return false;
		// Clipping can split a concave outline into several pieces; the piece of largest area
		// decides the slice, so small fragments do not widen the interval.
		var best = inter.OrderByDescending(p => Math.Abs(PolygonAreaAbsolute(p))).First();
		var (minX, _, maxX, _) = ComputeBounds(best);
		sliceMinX = minX;
		sliceMaxX = maxX;
		// A slice narrower than the strict tolerance is treated as absent.
		return sliceMaxX > sliceMinX + EnsureClosedToleranceStrict;
	}

	/// <summary>
	/// Первичный интервал Y секущей линии (вертикаль при заданных границах X).
	/// </summary>
	private static bool TryGetPrimarySliceBoundsY(
		List<(double X, double Y)> poly,
		double xMin, double xMax, double yLo, double yHi,
		out double sliceMinY, out double sliceMaxY)
	{
		sliceMinY = sliceMaxY = 0;
		if (poly == null || poly.Count < 3 || xMax <= xMin + EnsureClosedToleranceStrict)
			return false;
		var clip = RectToClosedPolygon(xMin, yLo, xMax, yHi);
		var subject = EnsureClosedCopy(poly, EnsureClosedToleranceLoose, 3);
		if (subject == null || subject.Count < 4)
			return false;
		var inter = IntersectPolygonWithPolygon(subject, clip);
		if (inter == null || inter.Count == 0)
			return false;
		var best = inter.OrderByDescending(p => Math.Abs(PolygonAreaAbsolute(p))).First();
		var (_, minY, _, maxY) = ComputeBounds(best);
		sliceMinY = minY;
		sliceMaxY = maxY;
		return sliceMaxY > sliceMinY + EnsureClosedToleranceStrict;
	}

	/// <summary>
	/// Мост по осевым bbox: основная полоса по Y (свод между горизонтально смещёнными контурами)
	/// или по X, если полосы Y не пересекаются — через первичные секущие P = G ∩ Z.
	/// </summary>
	private static List<(double X, double Y)> BuildBridgeRectangleByBounds(
		List<(double X, double Y)> left, List<(double X, double Y)> right, double paddingMm)
	{
		if (left == null || right == null || left.Count < 3 || right.Count < 3)
			return null;
		var a = ComputeBounds(left);
		var b = ComputeBounds(right);
		double overlapX = Math.Min(a.MaxX, b.MaxX) - Math.Max(a.MinX, b.MinX);
		double overlapY = Math.Min(a.MaxY, b.MaxY) - Math.Max(a.MinY, b.MinY);
		// The ±1e6 margin makes the clip rectangle span far past both contours along the free
		// axis, so only the Y band (or X band below) limits the slice.
		double L = Math.Min(a.MinX, b.MinX) - 1e6;
		double R = Math.Max(a.MaxX, b.MaxX) + 1e6;
		double B = Math.Min(a.MinY, b.MinY) - 1e6;
		double T = Math.Max(a.MaxY, b.MaxY) + 1e6;

		// The Y-overlap case is tried first; the X-overlap case runs only when it yields no
		// rectangle, e.g. the slices touch or the gap is within EnsureClosedToleranceLoose.
		if (overlapY > 0)
		{
			// Полоса по Y: свод по X должен перекрывать зазор между контурами (иначе bridge↔контур дают кольцо).
			double yLo = Math.Max(a.MinY, b.MinY) - paddingMm;
			double yHi = Math.Min(a.MaxY, b.MaxY) + paddingMm;
			if (yHi > yLo &&
				TryGetPrimarySliceBoundsX(left, yLo, yHi, L, R, out double lX0, out double lX1) &&
				TryGetPrimarySliceBoundsX(right, yLo, yHi, L, R, out double rX0, out double rX1))
			{
				// A gap at or below the loose tolerance counts as touching, so no bridge is built
				// along this axis.
				if (Gap1D(lX0, lX1, rX0, rX1) > EnsureClosedToleranceLoose)
				{
					double xL, xR;
					// The rectangle spans the gap from the near edge of one slice to the near edge
					// of the other, widened by padding on each side so it overlaps both contours.
					// Example: left slice ends at 100, right starts at 150, padding 5 gives X from
					// 95 to 155.
					if (lX1 < rX0 - EnsureClosedToleranceStrict)
					{
						xL = lX1 - paddingMm;
						xR = rX0 + paddingMm;
					}
					else if (rX1 < lX0 - EnsureClosedToleranceStrict)
					{
						xL = rX1 - paddingMm;
						xR = lX0 + paddingMm;
					}
					else
						return null;

					if (xR >= xL && yHi > yLo)
						return RectToClosedPolygon(xL, yLo, xR, yHi);
				}
			}
		}

		if (overlapX > 0)
		{
			double xLo = Math.Max(a.MinX, b.MinX) - paddingMm;
			double xHi = Math.Min(a.MaxX, b.MaxX) + paddingMm;
			if (xHi > xLo &&
				TryGetPrimarySliceBoundsY(left, xLo, xHi, B, T, out double lY0, out double lY1) &&
				TryGetPrimarySliceBoundsY(right, xLo, xHi, B, T, out double rY0, out double rY1))
			{
				if (Gap1D(lY0, lY1, rY0, rY1) > EnsureClosedToleranceLoose)
				{
					double yB, yT;
					if (lY1 < rY0 - EnsureClosedToleranceStrict)
					{
						yB = lY1 - paddingMm;
						yT = rY0 + paddingMm;
					}
					else if (rY1 < lY0 - EnsureClosedToleranceStrict)
					{
						yB = rY1 - paddingMm;
						yT = lY0 + paddingMm;
					}
					else
						return null;

					if (yT >= yB && xHi > xLo)
						return RectToClosedPolygon(xLo, yB, xHi, yT);
				}
			}
		}

		return null;
	}

	private static List<(double X, double Y)> RectToClosedPolygon(
		double minX, double minY, double maxX, double maxY)
	{
		return new List<(double X, double Y)>
		{
			(minX, minY), (maxX, minY), (maxX, maxY), (minX, maxY), (minX, minY)
		};
	}

	/// <summary>Огибающий прямоугольник по bbox обоих контуров и центрам их bbox с единым допуском.</summary>
	private static List<(double X, double Y)> BuildEnvelopeBridgeFromBounds(
		List<(double X, double Y)> left, List<(double X, double Y)> right, double paddingMm)
	{
		if (left == null || right == null || left.Count < 3 || right.Count < 3)
			return null;
		var a = ComputeBounds(left);
		var b = ComputeBounds(right);
		// Including the bbox centres does not extend the box beyond the union of both bboxes,
		// since each centre lies inside its own bbox; the result is the joint bbox grown by
		// padding on all sides.
		double cxL = (a.MinX + a.MaxX) * 0.5, cyL = (a.MinY + a.MaxY) * 0.5;
		double cxR = (b.MinX + b.MaxX) * 0.5, cyR = (b.MinY + b.MaxY) * 0.5;
		double x0 = Math.Min(Math.Min(a.MinX, b.MinX), Math.Min(cxL, cxR)) - paddingMm;
		double x1 = Math.Max(Math.Max(a.MaxX, b.MaxX), Math.Max(cxL, cxR)) + paddingMm;
		double y0 = Math.Min(Math.Min(a.MinY, b.MinY), Math.Min(cyL, cyR)) - paddingMm;
		double y1 = Math.Max(Math.Max(a.MaxY, b.MaxY), Math.Max(cyL, cyR)) + paddingMm;
		if (x1 <= x0 || y1 <= y0)
			return null;
		return RectToClosedPolygon(x0, y0, x1, y1);
	}

	/// <param name="lines">Линии (два конца в мм по X/Y).</param>
	/// <param name="bufferDistance">Полуширина буфера (output = input + bufferDistance).</param>
	/// <returns>Наибольший контур объединения буферов со всех линий, или пустой список.</returns>
	public static List<(double X, double Y)> BufferAndUnionLines(
		List<((double X, double Y) A, (double X, double Y) B)> lines,
		double bufferDistance)
	{
		if (lines == null || lines.Count == 0 || bufferDistance <= 0)
			return new List<(double X, double Y)>();

		// ClipperIntegerScale serves as the integer scale factor here, so coordinates
		// round to 1/scale of a millimetre before clipping; DifferencePolygonWithPolygon uses the
		// same factor, so results of both land on one grid.
		const double scale = ClipperIntegerScale;
		var allPaths = new Paths64();
		foreach (var (a, b) in lines)
		{
			var path = new Path64();
			path.Add(new Point64((long)Math.Round(a.X * scale), (long)Math.Round(a.Y * scale)));
			path.Add(new Point64((long)Math.Round(b.X * scale), (long)Math.Round(b.Y * scale)));
			allPaths.Add(path);
		}

		// EndType.Square extends each open two-point path by bufferDistance past both ends, so
		// touching line ends overlap and merge in the union; 2.0 is the miter limit for the
		// corners between buffers.
		var inflated = Clipper.InflatePaths(
			allPaths,
			bufferDistance * scale,
			JoinType.Miter,
			EndType.Square,
			2.0);
		if (inflated.Count == 0)
			return new List<(double X, double Y)>();

		var union = Clipper.Union(inflated, FillRule.NonZero);
		if (union.Count == 0)
			return new List<(double X, double Y)>();

		// Only the outer contour of largest absolute area is kept; other separate islands and any
		// hole contours returned by the union are dropped.
		var largest = union.OrderByDescending(p => Math.Abs(Clipper.Area(p))).First();
		var result = new List<(double X, double Y)>();
		foreach (var pt in largest)
			result.Add((pt.X / scale, pt.Y / scale));
		// Clipper returns open-ended rings; the first point is repeated so callers always get a
		// closed list.
		if (result.Count > 0 && (result[0].X != result[result.Count - 1].X || result[0].Y != result[result.Count - 1].Y))
			result.Add(result[0]);
		return result;
	}

	/// <summary>Вычитает из полигонов указанные полигоны (отверстия). Возвращает получившиеся контуры.</summary>
	public static List<List<(double X, double Y)>> SubtractHolesFromPolygons(
		List<List<(double X, double Y)>> subjects,
		List<List<(double X, double Y)>> holes)
	{
		if (subjects == null || subjects.Count == 0)
			return new List<List<(double X, double Y)>>();
		// The same list instance is returned, not a copy, when there is nothing to subtract.
		if (holes == null || holes.Count == 0)
			return subjects;
		var current = new List<List<(double X, double Y)>>(subjects);
		foreach (var hole in holes)
		{
			if (hole == null || hole.Count < 3) continue;
			var next = new List<List<(double X, double Y)>>();
			foreach (var poly in current)
			{
				if (poly == null || poly.Count < 3) continue;
				// Each hole is applied to every piece left by earlier holes, so one subject can
				// split into several outputs; degenerate pieces are skipped silently.
				next.AddRange(DifferencePolygonWithPolygon(poly, hole));
			}
			current = next;
		}
		return current;
	}

	/// <summary>
	/// Вычитает clip из subject (разность полигонов).
	/// </summary>
	public static List<List<(double X, double Y)>> DifferencePolygonWithPolygon(
		List<(double X, double Y)> subject,
		List<(double X, double Y)> clip)
	{
		var result = new List<List<(double X, double Y)>>();
		if (subject == null || clip == null || subject.Count < 3 || clip.Count < 3)
			return result;
		// Points are scaled to integers by the same factor used in BufferAndUnionLines and
		// rounded; whether the input is closed does not matter to Clipper.
		var subjectPaths = new Paths64(1) { new Path64(subject.Select(p => new Point64((long)Math.Round(p.X * ClipperIntegerScale), (long)Math.Round(p.Y * ClipperIntegerScale)))) };
		var clipPaths = new Paths64(1) { new Path64(clip.Select(p => new Point64((long)Math.Round(p.X * ClipperIntegerScale), (long)Math.Round(p.Y * ClipperIntegerScale)))) };
		var diff = Clipper.Difference(subjectPaths, clipPaths, FillRule.NonZero);
		foreach (var path in diff)
		{
			if (path.Count < 3) continue;
			var list = new List<(double X, double Y)>();
			foreach (var pt in path)
				list.Add((pt.X / ClipperIntegerScale, pt.Y / ClipperIntegerScale));
			if (list.Count > 0)
			{
				if (list[0].X != list[list.Count - 1].X || list[0].Y != list[list.Count - 1].Y)
					list.Add(list[0]);
			}
			result.Add(list);
		}
		return result;
	}

	/// <summary>Вычисляет меры многоугольника: (minX, minY, maxX, maxY).</summary>
	public static (double MinX, double MinY, double MaxX, double MaxY) ComputeBounds(List<(double X, double Y)> polygon)
	{
		// For an empty list the bounds stay inverted (min = MaxValue, max = MinValue); callers
		// here guard Count < 3 first.
		double minX = double.MaxValue, minY = double.MaxValue;
		double maxX = double.MinValue, maxY = double.MinValue;
		for (int i = 0; i < polygon.Count; i++)
		{
			var p = polygon[i];
			if (p.X < minX) minX = p.X;
			if (p.X > maxX) maxX = p.X;
			if (p.Y < minY) minY = p.Y;
			if (p.Y > maxY) maxY = p.Y;
		}
		return (minX, minY, maxX, maxY);
	}

	/// <summary>Строит выпуклую оболочку множества точек.</summary>
	public static List<(double X, double Y)> ConvexHull2D(List<(double X, double Y)> points, double tolerance = 0.1)
	{
		if (points == null || points.Count < 3)
			return null;
		var uniquePoints = new List<(double X, double Y)>();
		foreach (var p in points)
		{
			bool isDuplicate = false;
			foreach (var up in uniquePoints)
			{
				// Duplicates are compared per axis against every kept point, so this pass is
				// quadratic in the number of points.
				if (Math.Abs(p.X - up.X) < tolerance && Math.Abs(p.Y - up.Y) < tolerance)
				{
					isDuplicate = true;
					break;
				}
			}
			if (!isDuplicate)
				uniquePoints.Add(p);
		}
		if (uniquePoints.Count < 3)
			return null;
		int lowestIndex = 0;
		for (int i = 1; i < uniquePoints.Count; i++)
		{
			// The pivot is the lowest point, with ties within tolerance broken by smaller X; it is
			// always on the hull.
			if (uniquePoints[i].Y < uniquePoints[lowestIndex].Y ||
				(Math.Abs(uniquePoints[i].Y - uniquePoints[lowestIndex].Y) < tolerance &&
				 uniquePoints[i].X < uniquePoints[lowestIndex].X))
				lowestIndex = i;
		}
		var p0 = uniquePoints[lowestIndex];
		uniquePoints.RemoveAt(lowestIndex);
		uniquePoints.Sort((a, b) =>
		{
			double cross = (a.X - p0.X) * (b.Y - p0.Y) - (a.Y - p0.Y) * (b.X - p0.X);
			// Nearly collinear points relative to the pivot sort by distance, nearer first, so the
			// scan below can drop the inner ones.
			if (Math.Abs(cross) < tolerance * tolerance)
			{
				double distA = (a.X - p0.X) * (a.X - p0.X) + (a.Y - p0.Y) * (a.Y - p0.Y);
				double distB = (b.X - p0.X) * (b.X - p0.X) + (b.Y - p0.Y) * (b.Y - p0.Y);
				return distA.CompareTo(distB);
			}
			return cross > 0 ? -1 : 1;
		});
		var hull = new List<(double X, double Y)> { p0 };
		foreach (var current in uniquePoints)
		{
			while (hull.Count >= 2)
			{
				var second = hull[hull.Count - 2];
				var first = hull[hull.Count - 1];
				double cross = (first.X - second.X) * (current.Y - second.Y) - (first.Y - second.Y) * (current.X - second.X);
				// Only strict left turns above tolerance squared are kept; collinear and right
				// turns pop the last vertex, so the hull is counter-clockwise without collinear
				// points.
				if (cross > tolerance * tolerance)
					break;
				hull.RemoveAt(hull.Count - 1);
			}
			hull.Add(current);
		}
		if (hull.Count < 3)
			return null;
		// The result is closed by repeating the pivot.
		hull.Add(hull[0]);
		return hull;
	}

	/// <summary>Создаёт глубокую копию полигона</summary>
	public static List<(double X, double Y)> ClonePolygon(List<(double X, double Y)> polygon)
	{
		if (polygon == null)
			return null;

		// The tuples are value types, so copying the elements gives a list independent of the
		// source.
		var clone = new List<(double X, double Y)>(polygon.Count);
		for (int i = 0; i < polygon.Count; i++)
		{
			clone.Add(polygon[i]);
		}
		return clone;
	}

	/// <summary>Создаёт глубокую копию списка полигонов</summary>
	public static List<List<(double X, double Y)>> ClonePolygons(IEnumerable<List<(double X, double Y)>> source)
	{
		var result = new List<List<(double X, double Y)>>();
		if (source == null)
			return result;

		foreach (var polygon in source)
		{
			var clone = ClonePolygon(polygon);
			if (clone != null)
				result.Add(clone);
		}
		return result;
	}

	/// <summary>
	/// Убирает пересечения с уже построенными соседями: для каждой ячейки i вычитает её пересечения с ячейками 0..i-1.
	/// Если от ячейки ничего не осталось, она становится null.
	/// </summary>
	public static void RemoveOverlapsFromCells(List<List<(double X, double Y)>> cells, double minOverlapArea = 1.0)
	{
		if (cells == null || cells.Count < 2)
			return;

		// Cell order is a priority: earlier cells keep shared areas and later cells lose them;
		// cell 0 is never changed.
		for (int i = 1; i < cells.Count; i++)
		{
			var ring = cells[i];
			if (ring == null || ring.Count < 3)
				continue;
			for (int j = 0; j < i; j++)
			{
				var prev = cells[j];
				if (prev == null || prev.Count < 3)
					continue;
				var intersection = IntersectPolygonWithPolygon(ring, prev);
				if (intersection == null || intersection.Count == 0)
					continue;
				// Overlaps with total area below minOverlapArea are ignored, so slivers from
				// shared edges do not trigger a subtraction.
				double totalOverlap = intersection.Sum(p => Math.Abs(PolygonArea(p)));
				if (totalOverlap < minOverlapArea)
					continue;
				var subtracted = UnionPolygonsAll(intersection) ?? intersection;
				foreach (var hole in subtracted)
				{
					if (hole == null || hole.Count < 3)
						continue;
					// After each subtraction only the largest piece survives; smaller fragments of
					// the cell are discarded. A hole left inside it (an earlier cell lying strictly
					// inside this one) is joined to the ring by a cut between their nearest
					// vertices, so the one ring keeps the overlap out.
					var pieces = DifferencePolygonWithPolygon(ring, hole);
					ring = SelectLargestPolygon(pieces);
					if (ring == null || ring.Count < 3)
						break;
					foreach (var inner in pieces.Where(p => p.Count >= 4 && PolygonArea(p) * PolygonArea(ring) < 0 && PointInPolygon(p[0].X, p[0].Y, ring)).ToList())
					{
						var (r, h) = (from a in Enumerable.Range(0, ring.Count - 1) from b in Enumerable.Range(0, inner.Count - 1) orderby DistanceBetweenPoints(ring[a], inner[b]) select (a, b)).First();
						ring = ring.Take(r + 1).Concat(inner.Skip(h)).Concat(inner.Skip(1).Take(h)).Concat(ring.Skip(r)).ToList();
					}
				}
				if (ring == null || ring.Count < 3)
					break;
			}
			// A cell wholly covered by earlier cells is stored as null, which later iterations
			// skip.
			cells[i] = ring;
		}
	}

	/// <summary>
	/// Выбирает полигон максимальной площади (например, после вычитания — нужное кольцо).
	/// </summary>
	public static List<(double X, double Y)> SelectLargestPolygon(IEnumerable<List<(double X, double Y)>> polygons)
	{
		if (polygons == null)
			return null;
		double maxArea = 0;
		List<(double X, double Y)> best = null;
		foreach (var p in polygons)
		{
			// Count < 4 requires a closed ring of at least 3 vertices; when all areas are zero the
			// result is null.
			if (p == null || p.Count < 4) continue;
			double area = Math.Abs(PolygonArea(p));
			if (area > maxArea)
			{
				maxArea = area;
				best = p;
			}
		}
		return best;
	}

	/// <summary>Возвращает расстояние между двумя точками.</summary>
	public static double DistanceBetweenPoints((double X, double Y) a, (double X, double Y) b)
	{
		return Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2));
	}

	/// <summary>
	/// Проверяет, имеет ли полигон самопересечения.
	/// </summary>
	public static bool IsPolygonSelfIntersecting(List<(double X, double Y)> poly)
	{
		if (poly == null || poly.Count < 4)
			return false; // Минимум 3 вершины + замыкающая вершина

		int count = poly.Count;
		// Для проверки самопересечений используем все вершины, игнорируя замыкающую (если она есть)
		// Замыкающая вершина совпадает с первой, это нормально и не считается самопересечением
		int checkCount = count;
		// A closing vertex within 0.1 of the first is excluded, and the segment from the last
		// checked vertex back to poly[0] is formed through the modulo.
		if (count > 1 && Math.Abs(poly[0].X - poly[poly.Count - 1].X) < 0.1 && Math.Abs(poly[0].Y - poly[poly.Count - 1].Y) < 0.1)
		{
			// Есть замыкающая вершина - исключаем её из проверки
			checkCount = count - 1;
		}
		
		if (checkCount < 3)
			return false;

		// Проверяем пересечения между несоседними сегментами используя все вершины
		for (int i = 0; i < checkCount; i++)
		{
			var p1 = poly[i];
			var p2 = poly[(i + 1) % count];
			
			for (int j = i + 2; j < checkCount; j++)
			{
				// Пропускаем последнюю пару сегментов, так как они соседние (замыкание)
				if (i == 0 && j == checkCount - 1)
					continue;
				
				var p3 = poly[j];
				var p4 = poly[(j + 1) % count];
				
				// Проверяем пересечение сегментов
				if (SegmentsIntersect(p1, p2, p3, p4))
				{
					return true; // Найдено пересечение
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Удаляет самопересечения из полигона
	/// </summary>
	public static List<(double X, double Y)> RemoveSelfIntersections(
		List<(double X, double Y)> poly,
		bool allowClipperFallback = true)
	{
		if (poly == null || poly.Count < 4)
			return poly;

		// Сначала проверяем, есть ли самопересечения
		if (!IsPolygonSelfIntersecting(poly))
			return poly; // Нет самопересечений, возвращаем как есть

		// Пробуем исправить самопересечения без Clipper
		try
		{
			var cleanedPoly = RemoveSelfIntersectionsNoClipper(poly);
			// The no-Clipper result is returned only if it has no self-intersections; otherwise a
			// union of the whole ring is tried, and if that also fails the partly cleaned ring is
			// still returned in preference to the input.
			bool stillIntersecting = cleanedPoly != null && cleanedPoly.Count >= 4 && IsPolygonSelfIntersecting(cleanedPoly);
			if (cleanedPoly != null && cleanedPoly.Count >= 4)
			{
				if (!stillIntersecting)
					return cleanedPoly;

				// Неглупый fallback: Union, но полигонами-кольцами (не по сегментам).
				if (allowClipperFallback)
				{
					try
					{
						var viaUnion = UnionPolygons(new List<List<(double X, double Y)>> { cleanedPoly });
						if (viaUnion != null && viaUnion.Count >= 4 && !IsPolygonSelfIntersecting(viaUnion))
							return viaUnion;
					}
					catch { /* ignore */ }
				}

				return cleanedPoly;
			}
		}
		catch
		{
			// Если что-то пошло не так, возвращаем исходный полигон
		}

		// Any exception, or a cleaned result with fewer than 4 points, leaves the input unchanged.
		return poly;
	}

	private static (double X, double Y)? LineLineIntersection((double X, double Y) p1, (double X, double Y) p2, (double X, double Y) p3, (double X, double Y) p4)
	{
		var d1 = (p2.X - p1.X, p2.Y - p1.Y);
		var d2 = (p4.X - p3.X, p4.Y - p3.Y);
		double cross = d1.Item1 * d2.Item2 - d1.Item2 * d2.Item1;
		// Parallel or nearly parallel lines give null. t is not limited, so the point can lie
		// outside both segments.
		if (Math.Abs(cross) < 1e-12) return null;
		var d13 = (p3.X - p1.X, p3.Y - p1.Y);
		double t = (d13.Item1 * d2.Item2 - d13.Item2 * d2.Item1) / cross;
		return (p1.X + t * d1.Item1, p1.Y + t * d1.Item2);
	}

	/// <summary>Пересечение сегментов [p1,p2] и [p3,p4], если точка лежит на обоих.</summary>
	private static (double X, double Y)? SegmentSegmentCrossPoint((double X, double Y) p1, (double X, double Y) p2, (double X, double Y) p3, (double X, double Y) p4)
	{
		var d1 = (p2.X - p1.X, p2.Y - p1.Y);
		var d2 = (p4.X - p3.X, p4.Y - p3.Y);
		double cross = d1.Item1 * d2.Item2 - d1.Item2 * d2.Item1;
		if (Math.Abs(cross) < 1e-12) return null;
		var d13 = (p3.X - p1.X, p3.Y - p1.Y);
		double t = (d13.Item1 * d2.Item2 - d13.Item2 * d2.Item1) / cross;
		double u = (d13.Item1 * d1.Item2 - d13.Item2 * d1.Item1) / cross;
		const double epsU = 1e-12;
		// Unlike LineLineIntersection, the parameters t and u must both lie within [0, 1], give or
		// take epsU, so the point lies on both segments, endpoints included.
		if (t < -epsU || t > 1 + epsU || u < -epsU || u > 1 + epsU) return null;
		double x = p1.X + t * d1.Item1, y = p1.Y + t * d1.Item2;
		return (x, y);
	}
}
