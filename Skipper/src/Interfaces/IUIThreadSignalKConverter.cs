namespace Skipper.Interfaces;

/// <summary>
/// A converter that must run on the UI thread, such as one that builds brushes.
/// </summary>
public interface IUIThreadSignalKConverter : ISignalKConverter
{
}
