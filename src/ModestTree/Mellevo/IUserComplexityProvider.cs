using UniRx;

namespace ModestTree.Mellevo
{
    // This service exists to be able to default a form of user complexity information
    // in the installer, for Modest ProjectProperties, but to also change it externally
    // when the user opens the project properties associated with the project he is currently
    // working on
    // Also, perhaps simply this should be an injectable setting instead of a dependency
    // which adds complexity to the setup, and just have the setting change be notified by a signal
    public interface IUserComplexityProvider
    {
        /// <summary>
        /// Setting this is expected to push the new mode to ComplexityModeChangeStream.
        /// </summary>
        UserComplexityMode ComplexityMode { get; set; }
        IObservableRx<UserComplexityMode> ComplexityModeChangeStream { get; }
    }
}
