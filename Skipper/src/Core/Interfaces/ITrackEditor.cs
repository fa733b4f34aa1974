/*
 * Declares a read-only Track and UpdateTrack, which takes a Position array.
 */
using Skipper.Core.Models;
using Skipper.Models;

namespace Skipper.Core.Interfaces
{
    public interface ITrackEditor
    {
        void UpdateTrack(Position[] positions);

        Track Track { get; }
    }
}
