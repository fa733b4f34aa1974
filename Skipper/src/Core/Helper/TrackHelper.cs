/*
 * Splits a time-ordered position log into separate boat tracks, measures great-circle distances,
 * thins point lists and writes tracks as GPX text. SeparateTracks walks consecutive position
 * pairs, adding distance, maximum speed and summed speed to the open track. It closes that track
 * when the boat has been idle longer than a threshold and then shows a very small or very large
 * jump. GetDistance, rounded to a tenth of a metre, feeds CalculateDistance and track separation,
 * while the unrounded HaversineDistance feeds the simplifiers. HybridSimplify runs RadialDistance
 * and then DouglasPeucker; TimeBased thins by elapsed time instead.
 */
using System.Xml.Linq;
using Skipper.Connection.Model;
using Skipper.Core.Models;

namespace Skipper.Core.Helper;

public static class TrackHelper
{
    /// <summary>
    /// Thresholds for SeparateTracks. The distances are metres between consecutive fixes, and
    /// MinSpeed is in metres per second, the unit of the speed computed from those distances.
    /// </summary>
    public struct TrackSeparationOptions
    {
        public double DistanceMetersMinimum { get; set; }
        public double DistanceMetersMaximum { get; set; }

        public TimeSpan TimeThreshold { get; set; }

        public double MinSpeed { get; set; }

        /// <summary>
        /// With these values a track splits after more than five idle minutes followed by a jump of
        /// at most 5 m or at least 500 m. Moving at 1.5 m/s or faster counts as activity.
        /// </summary>
        public static readonly TrackSeparationOptions Default = new()
        {
            DistanceMetersMinimum = 5, 
            DistanceMetersMaximum = 500,
            TimeThreshold = TimeSpan.FromMinutes(5),
            MinSpeed = 1.5
        };
    }
    public enum Markings
    {
        None,
        Kilometers,
        NauticalMiles
    }

    private const double EarthRadiusMeters = 6371000.0; // Radius of the Earth in meters

    /// <summary>
    /// Separates the given list of positions into tracks on a background thread.
    /// </summary>
    /// <param name="positions">List of position objects containing latitude, longitude, timestamps and speed.</param>
    /// <param name="options">Options used to separate the tracks. Defaults to <see cref="TrackSeparationOptions.Default"/> if null.</param>
    /// <returns>List of tracks with their positions, length, maximum and average speed. Empty if <paramref name="positions"/> is null or empty.</returns>
    public static Task<List<BoatTrack<double?>>> SeparateTracksAsync(List<PositionWithTimeSpeed> positions, TrackSeparationOptions? options = null)
    {
        return Task.Run(() => SeparateTracks(positions, options));
    }
    /// <summary>
    /// Expects positions in time order. Statistics use each position's reported Speed, while the
    /// movement test uses a speed derived from the distance and time between fixes.
    /// </summary>
    public static List<BoatTrack<double?>> SeparateTracks(List<PositionWithTimeSpeed> positions, TrackSeparationOptions? options = null)
    {
        if (positions == null || positions.Count == 0)
        {
            return new List<BoatTrack<double?>>();
        }

        options ??= TrackSeparationOptions.Default;

        List<BoatTrack<double?>> tracks = new List<BoatTrack<double?>>();
        // The first fix opens the first track and seeds the running maximum and speed sum.
        BoatTrack<double?> currentTrack = new BoatTrack<double?> { StartedDate = positions[0].Time };
        currentTrack.AddPosition(positions[0]);
        currentTrack.Values.Add(positions[0].Speed);
        // Time of the most recent detected movement; idle time is measured from here, not from the
        // previous fix.
        DateTime lastPoint = positions[0].Time;

        // Distance, speed, and statistics
        double length = 0, maxSpeed = positions[0].Speed, speedSum = positions[0].Speed;

        // Function to add a new track
        void AddNewTrack(PositionWithTimeSpeed currentPosition)
        {
            // Finalises the open track, then opens a new one seeded with the given position.
            // Average divides by the position count, so every fix's speed counts once. length is
            // not reset here; the caller does that.
            currentTrack.Length = length;
            currentTrack.Maximum = maxSpeed;
            currentTrack.Average = speedSum / currentTrack.Positions.Count;
            // The new track's statistics start with its first position
            maxSpeed = currentPosition.Speed;
            speedSum = currentPosition.Speed;
            tracks.Add(currentTrack);

            // Start a new track
            currentTrack = new BoatTrack<double?> { StartedDate = currentPosition.Time };
            currentTrack.AddPosition(currentPosition);
            currentTrack.Values.Add(currentPosition.Speed);
        }

        // Track possible boat restart
        bool possibleRestart = false;

        for (int i = 1; i < positions.Count; i++)
        {
            var previousPoint = positions[i - 1];
            var currentPoint = positions[i];

            double distance = CalculateDistance(previousPoint, currentPoint);
            TimeSpan timeDifference = currentPoint.Time - previousPoint.Time;
            TimeSpan timeSinceLastActivity = currentPoint.Time - lastPoint;
            // Metres per second between the two fixes. Two fixes with the same time give infinity
            // for a non-zero distance, which counts as movement, or NaN for zero distance, which
            // does not.
            double speed = distance / timeDifference.TotalSeconds;

            // Check for possible restart condition
            if (timeSinceLastActivity > options.Value.TimeThreshold && (distance <= options.Value.DistanceMetersMinimum || distance >= options.Value.DistanceMetersMaximum))
            {
                // A split needs the open track to hold at least two positions; otherwise this fix
                // is simply appended below.
                possibleRestart = true;
                // If we are in possibleRestart mode and the boat moves significantly, we finalize the track
                if (possibleRestart && currentTrack.Positions.Count >= 2)
                {
                    // Reached only after more than TimeThreshold without movement, together with a
                    // jump of at most DistanceMetersMinimum or at least DistanceMetersMaximum.
                    // With the defaults, 6 minutes idle and a 600 m jump qualifies.
                    currentTrack.FinishedDate = previousPoint.Time;
                    AddNewTrack(currentPoint);
                    possibleRestart = false;
                    lastPoint = currentPoint.Time;
                    // The new track's length starts at zero; its maximum and speed sum were
                    // already reseeded by AddNewTrack.
                    length = 0;
                    // The new track already holds this position, and the jump to it belongs to
                    // neither track.
                    continue;
                }
            }

            // Fixes that do not split add to the open track's length and statistics. Example with
            // the defaults: six idle minutes then a 100 m jump is neither small nor large, so no
            // split. If the previous fix was six minutes earlier, 100 m over 360 s is 0.28 m/s,
            // below MinSpeed, so the idle timer is not reset.
            length += distance;
            if (currentPoint.Speed > maxSpeed)
            {
                maxSpeed = currentPoint.Speed;
            }
            speedSum += currentPoint.Speed;

            // Detect movement
            if (speed >= options.Value.MinSpeed)
            {
                lastPoint = currentPoint.Time; // Reset the idle timer
            }

            // The open track receives the fix and its reported speed as parallel entries in
            // Positions and Values.
            currentTrack.Positions.Add(currentPoint);
            currentTrack.Values.Add(currentPoint.Speed);
        }

        // Add the last track if it contains other positions
        if (currentTrack.Positions.Count > 0)
        {
            // Closes the last track at the final fix's time. AddNewTrack also opens a fresh track
            // seeded with that fix, which is not added to the result.
            currentTrack.FinishedDate = positions[positions.Count - 1].Time;
            AddNewTrack(positions[positions.Count - 1]);
        }

        return tracks;
    }

    /// <summary>
    /// Delegates to GetDistance with its default rounding to one decimal place, so results come in
    /// 0.1 m steps.
    /// </summary>
    public static double CalculateDistance(Position pos1, Position pos2)
    {
        // Assuming Haversine formula is applied
        return GetDistance(pos1.Latitude, pos1.Longitude, pos2.Latitude, pos2.Longitude);
    }

    /// <summary>
    /// Degrees to radians; for example, 180 gives π.
    /// </summary>
    public static double ToRadian(this double degrees)
    {
        return degrees * Math.PI / 180;
    }
    /// <summary>
    /// Radians of toDegrees minus fromDegrees; for example, from 10 to 11 gives about 0.01745.
    /// </summary>
    public static double DiffRadian(this double fromDegrees, double toDegrees)
    {
        return ToRadian(toDegrees - fromDegrees);
    }
    /// <summary>
    /// Haversine great-circle distance in metres on a sphere of EarthRadiusMeters, rounded to
    /// decimalPlaces. Math.Min keeps the Asin argument at most 1 when floating-point error pushes
    /// it just above 1 for near-antipodal points. Example: one degree of latitude along a meridian
    /// gives 6371000 × π/180 ≈ 111194.9 m.
    /// </summary>
    public static double GetDistance(double originLatitude, double originLongitude, double destinationLatitude, double destinationLongitude, int decimalPlaces = 1) {

            return Math.Round(
                    EarthRadiusMeters * 2 * Math.Asin(Math.Min(1,
                        Math.Sqrt(
                            ((Math.Pow(Math.Sin(DiffRadian(originLatitude, destinationLatitude) / 2.0), 2.0))
                             + (Math.Cos(ToRadian(originLatitude)) * Math.Cos(ToRadian(destinationLatitude))
                                                                   * (Math.Pow(
                                                                       Math.Sin(
                                                                           DiffRadian(originLongitude, destinationLongitude) / 2.0),
                                                                       2.0))))))), decimalPlaces);

        }
    /// <summary>
    /// Same conversion as ToRadian, used by the unrounded distance helpers.
    /// </summary>
    private static double DegreesToRadians(double degrees)
    {
        return degrees * Math.PI / 180.0;
    }

    /// <summary>
    /// Only BoatTrack&lt;double?&gt; is supported; any other Track type throws with its type name.
    /// A route places rtept elements directly under rte, while a track nests trkpt elements in a
    /// single trkseg. Metadata time is the start date in UTC round-trip format; the name uses the
    /// current culture's general date format.
    /// </summary>
    public static string GenerateGpxContent(Track track, bool asRoute)
    {
        if (track is BoatTrack<double?> boatTrack)
        {
            XNamespace ns = "http://www.topografix.com/GPX/1/1";
            XElement gpx = new XElement(ns + "gpx",
                new XAttribute("version", "1.1"),
                new XAttribute("creator", "Skipper App"));
            gpx.Add(new XElement(ns + "metadata", new XElement(ns + "time", boatTrack.StartedDate.ToUniversalTime().ToString("o"))));

            // Add Track, or a route of rtept elements when asRoute is set
            XElement trk = new XElement(ns + (asRoute ? "rte" : "trk"));
            trk.Add(new XElement(ns + "name", $"{boatTrack.StartedDate:G}"));
            XElement trackSegment = asRoute ? trk : new XElement(ns + "trkseg");
            // Null Positions produce a track or route holding only its name.
            foreach (var trackpoint in boatTrack.Positions ?? Enumerable.Empty<PositionWithTime>())
            {
                trackSegment.Add(CreatePointElement(ns, asRoute ? "rtept" : "trkpt", trackpoint));
            }
            if (!asRoute)
                trk.Add(trackSegment);
            gpx.Add(trk);

            // Build the document
            return new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), gpx).ToString();
        }

        throw new ArgumentOutOfRangeException(track.GetType().Name);
    }

    /// <summary>
    /// Will create a Gpx trkpt or rtept based on Position/PositionWithTime.
    /// </summary>
    /// <param name="ns"></param>
    /// <param name="elementName">trkpt or rtept</param>
    /// <param name="point"></param>
    /// <returns></returns>
    private static XElement CreatePointElement(XNamespace ns, string elementName, PositionWithTime point)
    {
        if (point == null)
            return new XElement(ns + elementName);
        // Invariant culture keeps a dot as the decimal separator, so 54.5 is never written as
        // 54,5.
        XElement trackpoint = new XElement(ns + elementName,
            new XAttribute("lat", point.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            new XAttribute("lon", point.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        // Time is converted to UTC and written in round-trip ISO 8601 form.
        trackpoint.Add(new XElement(ns + "time", point.Time.ToUniversalTime().ToString("o")));
        return trackpoint;
    }

    /// <summary>
    /// Will return the distance in Meters
    /// </summary>
    /// <param name="track"></param>
    /// <returns></returns>
    public static double CalculateDistance(Track track)
    {
        // Sums rounded distances between consecutive positions; an empty or single-position track
        // gives 0.
        Position last = null;
        double distance = 0;
        foreach (Position pos in track.GetPositions())
        {
            if (last != null)
            {
                distance += CalculateDistance(last, pos);
            }

            last = pos;
        }

        return distance;
    }

    /// <summary>
    /// Unrounded haversine distance in metres in the atan2 form, used by the simplification
    /// methods.
    /// </summary>
    public static double HaversineDistance(Position p1, Position p2)
    {
        double lat1 = DegreesToRadians(p1.Latitude);
        double lat2 = DegreesToRadians(p2.Latitude);
        double lat = DegreesToRadians(p2.Latitude - p1.Latitude);
        double lon = DegreesToRadians(p2.Longitude - p1.Longitude);

        double a = Math.Sin(lat / 2) * Math.Sin(lat / 2) +
                   Math.Cos(lat1) * Math.Cos(lat2) *
                   Math.Sin(lon / 2) * Math.Sin(lon / 2);

        double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        return EarthRadiusMeters * c;
    }

    /// <summary>
    /// Cross-track distance in metres from point to the great circle through lineStart and lineEnd.
    /// It takes the angular distance from start to point, multiplies its sine by the sine of the
    /// bearing difference, and passes that through Asin, made positive so the side does not matter.
    /// Because the line is the whole great circle, a point beyond lineEnd is measured only by its
    /// sideways offset. A point on lineStart returns 0, since its bearing is undefined.
    /// </summary>
    public static double PerpendicularDistance(Position point, Position lineStart, Position lineEnd)
    {
        double distanceFromStart = HaversineDistance(lineStart, point);
        if (distanceFromStart == 0)
            return 0;
        double lat1 = DegreesToRadians(lineStart.Latitude);
        double lat2 = DegreesToRadians(point.Latitude);
        double lon = DegreesToRadians(point.Longitude - lineStart.Longitude);

        double bearing = Math.Atan2(Math.Sin(lon) * Math.Cos(lat2), 
                                    Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(lon));

        double lat3 = DegreesToRadians(lineEnd.Latitude);
        double lon2 = DegreesToRadians(lineEnd.Longitude - lineStart.Longitude);
        double bearing2 = Math.Atan2(Math.Sin(lon2) * Math.Cos(lat3), 
                                     Math.Cos(lat1) * Math.Sin(lat3) - Math.Sin(lat1) * Math.Cos(lat3) * Math.Cos(lon2));

        return Math.Abs(Math.Asin(Math.Sin(distanceFromStart / EarthRadiusMeters) * Math.Sin(bearing - bearing2)) * EarthRadiusMeters);
    }

    /// <summary>
    /// Ramer-Douglas-Peucker with epsilon in metres; lists under three points come back unchanged
    /// as the same instance. The interior point farthest from the first-to-last line is kept when
    /// farther than epsilon, and both halves recurse; otherwise only the endpoints remain. Example
    /// with three points and epsilon 10: a middle point 12 m off the line is kept, one 8 m off is
    /// dropped.
    /// </summary>
    public static List<Position> DouglasPeucker(List<Position> points, double epsilon)
    {
        if (points == null || points.Count < 3)
            return points;

        double maxDist = 0;
        int index = 0;
        for (int i = 1; i < points.Count - 1; i++)
        {
            double dist = PerpendicularDistance(points[i], points[0], points[^1]);
            if (dist > maxDist)
            {
                maxDist = dist;
                index = i;
            }
        }

        if (maxDist > epsilon)
        {
            var left = DouglasPeucker(points.Take(index + 1).ToList(), epsilon);
            var right = DouglasPeucker(points.Skip(index).ToList(), epsilon);
            var result = new List<Position>(left);
            // Both halves contain the split point, so the right half's first element is skipped to
            // avoid duplicating it.
            result.AddRange(right.Skip(1));
            return result;
        }

        return new List<Position> { points[0], points[^1] };
    }

    /// <summary>
    /// Keeps a point only when it is at least minDistance metres from the last kept point, not from
    /// its raw predecessor. Example with points at 0, 3, 6 and 9 m along a line and minDistance 5:
    /// 0 is kept, 3 skipped, 6 kept, and 9, only 3 m from 6, is skipped but then added back as the
    /// final point, giving 0, 6, 9.
    /// </summary>
    public static List<Position> RadialDistance(List<Position> points, double minDistance)
    {
        if (points == null || points.Count < 2)
            return points;

        var filtered = new List<Position> { points[0] };
        for (int i = 1; i < points.Count; i++)
        {
            if (HaversineDistance(filtered[^1], points[i]) >= minDistance)
            {
                filtered.Add(points[i]);
            }
        }

        // The final input point is always kept, so the end of the line is preserved.
        if (points[^1] != filtered[^1])
            filtered.Add(points[^1]);

        return filtered;
    }

    /// <summary>
    /// Same scheme as RadialDistance with time instead of distance, measured from the last kept
    /// point. Example with times 0, 20, 40 and 70 s and an interval of 30: keeps 0, skips 20, keeps
    /// 40, and keeps 70 since 70 − 40 = 30.
    /// </summary>
    public static List<PositionWithTime> TimeBased(List<PositionWithTime> points, int timeIntervalSeconds)
    {
        if (points == null || points.Count < 2)
            return points;

        var filtered = new List<PositionWithTime> { points[0] };
        DateTime lastTime = points[0].Time;

        for (int i = 1; i < points.Count; i++)
        {
            if ((points[i].Time - lastTime).TotalSeconds >= timeIntervalSeconds)
            {
                filtered.Add(points[i]);
                lastTime = points[i].Time;
            }
        }

        if (points[^1] != filtered[^1])
            filtered.Add(points[^1]);

        return filtered;
    }

    /// <summary>
    /// Radial thinning first shrinks dense clusters, so Douglas-Peucker recurses over fewer points;
    /// the defaults are 5 m spacing and a 10 m tolerance.
    /// </summary>
    public static List<Position> HybridSimplify(List<Position> points, double epsilon = 10.0, double minDistance = 5.0)
    {
        var simplified = RadialDistance(points, minDistance);
        return DouglasPeucker(simplified, epsilon);
    }
}
