using UniRx;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Holds a user complexity mode in memory and publishes it on a stream whenever the setter
    /// changes it. Assigning the current value again emits nothing, and the starting default is
    /// never emitted.
    /// </summary>
    public class DummyComplexityProvider : IUserComplexityProvider
    {
        readonly Subject<UserComplexityMode> _changeSubject = new Subject<UserComplexityMode>();
        UserComplexityMode _complexityMode;

        public UserComplexityMode ComplexityMode
        {
            get
            {
                return _complexityMode;
            }
            set
            {
                if (_complexityMode != value)
                {
                    _complexityMode = value;
                    _changeSubject.OnNext(value);
                }
            }
        }

        public IObservableRx<UserComplexityMode> ComplexityModeChangeStream
        {
            get { return _changeSubject; }
        }
    }
}
