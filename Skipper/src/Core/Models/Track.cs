using System;
using System.Collections.Generic;

namespace Skipper.Core.Models
{
    public class Position
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class PositionWithTime : Position
    {
        public DateTime Time { get; set; }
    }

    public class PositionWithTimeSpeed : PositionWithTime
    {
        public double Speed { get; set; }
    }

    /// <summary>
    /// A sequence of positions.
    /// </summary>
    public abstract class Track
    {
        public abstract IEnumerable<Position> GetPositions();
    }

    /// <summary>
    /// A recorded track: its positions with one value (such as speed) for each, and its statistics.
    /// </summary>
    public class BoatTrack<T> : Track
    {
        public DateTime StartedDate { get; set; }
        public DateTime FinishedDate { get; set; }
        public double Length { get; set; }
        public double Maximum { get; set; }
        public double Average { get; set; }
        public List<PositionWithTime> Positions { get; set; } = new();
        public List<T> Values { get; set; } = new();

        public void AddPosition(PositionWithTime position) => Positions.Add(position);

        public override IEnumerable<Position> GetPositions() => Positions;
    }
}
