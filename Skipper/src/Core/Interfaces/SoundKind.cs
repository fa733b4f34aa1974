namespace Skipper.Core.Interfaces
{
    /// <summary>
    /// Kinds of predefined sounds
    /// </summary>
    public enum SoundKind
    {
        /// <summary>
        /// Sound of nautical aural emergency alarm Part 1 of ISO9678, 6.4.1
        /// </summary>
        Emergency,
        /// <summary>
        /// Sound of nautical aural alert alarm Part 1 of ISO9678, 6.4.1
        /// </summary>
        Alert,
        /// <summary>
        /// Sound of nautical aural warning alarm Part 1 of ISO9678, 6.4.1
        /// </summary>
        Warning,
        /// <summary>
        /// Sound of "tap" for buttons and UI keys
        /// </summary>
        Tap
    }
}
