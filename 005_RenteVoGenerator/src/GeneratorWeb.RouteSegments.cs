/*
 * Flattens a route's geometry into an ordered list of 2D line segments, each tagged with a running
 * index. A recursive local delegate breaks any curve into straight pieces. Polycurves and other
 * curves that report segments are split, and plain 2D or 3D curves become one segment from their
 * begin point to their end point. Flow segment baselines are walked first, and the route contour
 * is used only when they give nothing. Errors on a single element are swallowed so that one bad
 * piece does not stop the rest.
 */
using Velveren.Common;
using Newtonsoft.Json.Linq;
using Renga;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace RenteVo.Generator
{
    public partial class GeneratorWeb : WebForm
    {
        /// <summary>
        /// Returns an empty list for a null route, never null.
        /// </summary>
        private static List<EngineeringRouteConnectorSelection.RouteSegment2D> BuildRouteSegments(IRouteParams routeParams)
        {
            List<EngineeringRouteConnectorSelection.RouteSegment2D> result = new List<EngineeringRouteConnectorSelection.RouteSegment2D>();
            if (routeParams == null) return result;

            try
            {
                // Grows only when a segment is added, so indices run 0..n-1 with no gaps in the
                // order segments are added.
                int index = 0;
                // Declared as null first so the lambda can call itself for nested segments.
                Action<dynamic> appendCurveSegments = null;
                appendCurveSegments = delegate (dynamic curve)
                {
                    if (curve == null) return;

                    // A polycurve returns after its segments, even when it has none. If reading
                    // the count throws, the code goes on to the 2D curve check.
                    IPolyCurve2D polyCurve2d = curve as IPolyCurve2D;
                    if (polyCurve2d != null)
                    {
                        try
                        {
                            int segmentCount = polyCurve2d.GetSegmentCount();
                            for (int i = 0; i < segmentCount; i++)
                            {
                                try
                                {
                                    // A segment that throws is skipped and the loop carries on
                                    // with the next one.
                                    appendCurveSegments(polyCurve2d.GetSegment(i));
                                }
                                catch
                                {
                                }
                            }
                            return;
                        }
                        catch
                        {
                        }
                    }

                    // If an endpoint is not finite, or both coordinate differences are under
                    // 1e-06, nothing is added and the later checks run. For example, (0,0) to
                    // (0.0000005,0) is dropped.
                    ICurve2D curve2d = curve as ICurve2D;
                    if (curve2d != null)
                    {
                        try
                        {
                            Point2D begin = curve2d.GetBeginPoint();
                            Point2D end = curve2d.GetEndPoint();
                            if (double.IsFinite(begin.X) && double.IsFinite(begin.Y) &&
                                double.IsFinite(end.X) && double.IsFinite(end.Y) &&
                                (Math.Abs(begin.X - end.X) >= 1e-06 ||
                                 Math.Abs(begin.Y - end.Y) >= 1e-06))
                            {
                                result.Add(new EngineeringRouteConnectorSelection.RouteSegment2D(
                                    begin.X, begin.Y, end.X, end.Y, index++));
                                return;
                            }
                        }
                        catch
                        {
                        }
                    }

                    // Only X and Y are kept, so Z is dropped and the segment is projected onto the
                    // plan.
                    ICurve3D curve3d = curve as ICurve3D;
                    if (curve3d != null)
                    {
                        try
                        {
                            Point3D begin = curve3d.GetBeginPoint();
                            Point3D end = curve3d.GetEndPoint();
                            if (double.IsFinite(begin.X) && double.IsFinite(begin.Y) &&
                                double.IsFinite(end.X) && double.IsFinite(end.Y) &&
                                (Math.Abs(begin.X - end.X) >= 1e-06 ||
                                 Math.Abs(begin.Y - end.Y) >= 1e-06))
                            {
                                result.Add(new EngineeringRouteConnectorSelection.RouteSegment2D(
                                    begin.X, begin.Y, end.X, end.Y, index++));
                                return;
                            }
                        }
                        catch
                        {
                        }
                    }

                    // Duck-typed fallback for objects that match none of the interfaces. A count
                    // of zero, or a missing method, leads on to the endpoint read below.
                    try
                    {
                        int segmentCount = curve.GetSegmentCount();
                        if (segmentCount > 0)
                        {
                            for (int i = 0; i < segmentCount; i++)
                            {
                                try
                                {
                                    appendCurveSegments(curve.GetSegment(i));
                                }
                                catch
                                {
                                }
                            }
                            return;
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        dynamic begin = curve.GetBeginPoint();
                        dynamic end = curve.GetEndPoint();
                        // The values are cast because double.IsFinite cannot bind to dynamic
                        // arguments.
                        if (double.IsFinite((double)begin.X) && double.IsFinite((double)begin.Y) &&
                            double.IsFinite((double)end.X) && double.IsFinite((double)end.Y) &&
                            (Math.Abs(begin.X - end.X) >= 1e-06 ||
                             Math.Abs(begin.Y - end.Y) >= 1e-06))
                        {
                            result.Add(new EngineeringRouteConnectorSelection.RouteSegment2D(
                                begin.X, begin.Y, end.X, end.Y, index++));
                        }
                    }
                    catch
                    {
                    }
                };

                // Flow segments are visited in index order, so the output follows the route from
                // its first segment to its last.
                int segCount = routeParams.GetFlowSegmentCount();
                for (int i = 0; i < segCount; i++)
                {
                    try
                    {
                        dynamic placement = routeParams.GetFlowSegmentPlacement(i);
                        // A missing placement or baseline skips only this flow segment.
                        if (placement == null) continue;

                        dynamic baseline = placement.GetBaseline();
                        if (baseline == null) continue;
                        appendCurveSegments(baseline);
                    }
                    catch
                    {
                    }
                }

                // The contour is a fallback used only when no flow segment gave a usable segment.
                if (result.Count == 0)
                {
                    ICurve3D contour = routeParams.GetContour();
                    if (contour == null) return result;
                    appendCurveSegments(contour);
                }
            }
            catch
            {
            }

            // If an exception escapes partway through, the segments gathered so far are still
            // returned.
            return result;
        }
    }
}
