/*
 * Shows a message dialog: Initialize spawns the text view under args.Parent, lets the base class
 * build the title and buttons, then writes the message into the body text.
 */
using Zenject;
using ModestTree.Util;

namespace ModestTree.DorriZa
{
    public class TextDialogPopupHandler : DialogPopupHandlerBase
    {
        readonly IUiPrefabFactory _textDialogPrefabFactory;
        readonly Factory.Args _args;
        TextDialogPopupView _view;

        public TextDialogPopupHandler(
            [Inject(Id = "PopupView")]
            IUiPrefabFactory textDialogPrefabFactory,
            Factory.Args args)
        {
            _textDialogPrefabFactory = textDialogPrefabFactory;
            _args = args;
        }

        [Inject]
        public void Initialize()
        {
            _view = _textDialogPrefabFactory.Spawn<TextDialogPopupView>(_args.Parent);
            Initialize(_view, _args);

            // The message is written after the base setup, so the title and buttons are already
            // built.
            _view.BodyText.text = _args.Message;
        }

        public class Factory : PlaceholderFactory<Factory.Args, TextDialogPopupHandler>
        {
            public class Args : FactoryArgsBase
            {
                public string Message;
            }
        }
    }
}
