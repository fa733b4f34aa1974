/*
 * Adds its own onboarding steps through the context passed in.
 */
namespace Skipper.Core.Interfaces;

public interface IOnboardingExtension
{
    void InjectSteps(IOnboardingContext context);
}
