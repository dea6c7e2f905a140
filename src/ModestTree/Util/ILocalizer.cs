/*
 * Contract for translating marked-up strings and switching the active culture, with change
 * notification.
 */
namespace ModestTree.Util
{
    public interface ILocalizer
    {
        event System.Action ChangedCulture;

        string Localize(string str);

        void ChangeCulture(string cultureName);

        string currentCulture();
    }
}
