/*
 * Serializable data for one option: text and a sprite saved by Unity serialization, plus a tag
 * object that exists only at runtime. Text is the only value that can change after construction.
 * Each assignment to it emits on TextUpdatedStream, so observers know to read the text again.
 */
using System;
using ModestTree.Dalrelor.Internal;
using UniRx;
using UnityEngine;
using Color = UnityEngine.Color;

namespace ModestTree.Dalrelor
{
    [Serializable]
    public class MgOptionData
    {
        [SerializeField]
        string _text;

        [SerializeField]
        Sprite _sprite;

        /// <summary>
        /// Not marked SerializeField and not public, so Unity does not serialize it; it holds only
        /// what the constructor was given.
        /// </summary>
        object _tag;

        public MgOptionData()
        {
        }

        public MgOptionData(string text)
        {
            _text = text;
        }

        public MgOptionData(Sprite sprite)
        {
            _sprite = sprite;
        }

        public MgOptionData(string text, Sprite sprite)
        {
            _text = text;
            _sprite = sprite;
        }

        public MgOptionData(string text, Sprite sprite, object tag)
        {
            _text = text;
            _sprite = sprite;
            _tag = tag;
        }

        public string Text
        {
            get
            {
                return _text;
            }
            set
            {
                _text = value;
                // Emits on every assignment, even when the new text equals the old one. The stream
                // carries no payload, so subscribers read Text themselves.
                _textUpdatedStream.OnNext();
            }
        }

        /// <summary>
        /// Lower-case alias that returns the same value as Text.
        /// </summary>
        public string text => Text;

        /// <summary>
        /// The text the dropdown's caption shows while this option is selected; Text when null.
        /// </summary>
        public string CaptionText { get; set; }

        public Sprite Sprite
        {
            get { return _sprite; }
        }

        public object Tag
        {
            get { return _tag; }
        }

        /// <summary>
        /// Kept private so only the Text setter can emit; outside code sees it only as an
        /// observable through TextUpdatedStream.
        /// </summary>
        readonly Subject _textUpdatedStream = new Subject();

        public IObservableRx<Unit> TextUpdatedStream
        {
            get { return _textUpdatedStream; }
        }
    }
}
