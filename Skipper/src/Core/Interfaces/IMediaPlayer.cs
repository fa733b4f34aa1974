/*
 * Plays a sound once, or loops one asynchronously under a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Skipper.Core.Models;

namespace Skipper.Core.Interfaces;

public interface IMediaPlayer
{
    void Play(SoundKind sound);
    Task PlayLoop(SoundKind sound, CancellationToken cancellationToken);
}
