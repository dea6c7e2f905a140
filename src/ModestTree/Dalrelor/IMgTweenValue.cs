/*
 * Internal contract for a tweened target driven by a float percentage.
 */
namespace ModestTree.Dalrelor
{
    internal interface IMgTweenValue
    {
        void TweenValue(float floatPercentage);

        bool ignoreTimeScale { get; }

        float duration { get; }

        bool ValidTarget();
    }
}
