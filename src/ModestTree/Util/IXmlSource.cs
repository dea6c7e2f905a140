using System.Collections;
using System.Collections.Generic;

namespace ModestTree.Util
{
    /// <summary>
    /// Where saved XML lives (player prefs, a file, a resource, a string). Each operation is a
    /// coroutine; loading yields the XML last, or nothing when there is none.
    /// </summary>
    public interface IXmlSource
    {
        IEnumerator ClearSavedDataAsync();

        IEnumerator<string> TryLoadXmlAsync();

        IEnumerator SaveXmlAsync(string xmlStr);
    }
}
