/*
 * Records how onboarding was handled; NotSet is zero, so it is the default value.
 */
namespace Velretra.Base.Setting
{
    public enum OnboardingReadState
    {
        NotSet = 0,
        Read = 1,
        ReadLater = 2,
        FailedToShow = 3,
    }
}
