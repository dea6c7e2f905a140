/*
 * Fires the document Save command on the signal bus, then shows a one-button popup reporting
 * success. The _isOpen flag makes a second Run fail its assert until the popup's button is
 * clicked. That click closes and disposes the popup.
 */
using ModestTree;
using Zenject;
using UnityEngine;
using UniRx;
using ModestTree.DorriZa;

namespace ModestTree.Mellevo
{
    public class SaveAsHandler
    {
        readonly SignalBus _signalBus;
        readonly PopupOneButton.Factory _popupFactory;

        bool _isOpen;

        public SaveAsHandler(
            PopupOneButton.Factory popupFactory,
            SignalBus signalBus)
        {
            _signalBus = signalBus;
            _popupFactory = popupFactory;
        }

        public void Run()
        {
            Assert.That(!_isOpen);

            _signalBus.Fire<DocumentPopupCommands.Save>();

            // Show a popup that the save was successful
            var popup = _popupFactory.Create();

            popup.Message = "Lesson saved!";

            popup.Show();

            // The flag is set only after Show, and only the button subscription clears it.
            _isOpen = true;

            popup.ButtonClickStream.Subscribe(_ =>
            {
                _isOpen = false;
                popup.Close(false);
                popup.Dispose();
            });
        }
    }
}
