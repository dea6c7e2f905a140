/*
 * Lets Zenject build a popup from a set of event callbacks, which end up in the popup's injected
 * Events property.
 */
using UnityEngine;
using ModestTree.Util;
using ModestTree.DorriZa;
using Zenject;
using ModestTree.Dalrelor;
using UniRx;

namespace ModestTree.Mellevo
{
    public partial class FileBrowserPopup
    {
        public class Factory : PlaceholderFactory<EventCallbacks, FileBrowserPopup>
        {
        }
    }
}
