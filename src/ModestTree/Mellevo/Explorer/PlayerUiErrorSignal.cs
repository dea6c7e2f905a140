/*
 * Zenject signal whose fire carries a Guid and a string.
 */
using Zenject;
using System;

namespace ModestTree.Mellevo.Explorer
{
    public class PlayerUiErrorSignal : Signal<PlayerUiErrorSignal, Guid, string>
    {
        [Inject]
        public PlayerUiErrorSignal()
        {
        }
    }
}
