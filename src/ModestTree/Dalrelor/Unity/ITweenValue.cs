/*
 * An internal tween target: it applies a progress value, reports its duration and whether to
 * ignore time scale, and checks that its target is valid.
 */
namespace ModestTree.Dalrelor.Unity
{
    internal interface ITweenValue
    {
        void TweenValue(float floatPercentage);

        bool ignoreTimeScale { get; }
        float duration { get; }

        bool ValidTarget();
    }
}
