namespace Skipper.Core.Interfaces;

/// <summary>
/// Context onboarding extensions add their steps to; nothing here uses its members.
/// </summary>
public interface IOnboardingContext
{
}
