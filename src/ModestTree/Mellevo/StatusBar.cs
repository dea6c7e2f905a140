using ModestTree;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Utility system to posts messages on a status bar window
    /// 'Posts' new messages as short-term timed messages at the bottom of the screen, fading quickly
    /// These are usually debug messages, such as the reason the program ignored this or that user input
    ///
    /// The <see cref="MessageStream"/> fires whenever a new message is added to the message post
    /// A new message will cause the previous message to stop displaying and begin fading
    /// <see cref="StatusBarWindowController"/> uses this stream to display each message as  it is ready
    /// If <see cref="StatusBar.Post"/> is called multiple times in a single frame, each message will
    /// be cycled through quickly, though the stream will provide immediate access to the messages
    /// for logging
    ///
    /// The format is identical to a <see cref="System.String.Format"/>
    /// In fact the call ends up being '<see cref="System.String.Format"/>(format, params args)'
    /// </summary>
    public class StatusBar
    {
        /// <summary>
        /// Subject with no replay, so messages posted before a subscriber exists are lost.
        /// </summary>
        readonly Subject<string> _messageStream = new Subject<string>();

        /// <summary>
        /// Fires each time a new message is added
        /// </summary>
        public IObservableRx<string> MessageStream
        {
            get
            {
                return _messageStream;
            }
        }

        /// <summary>
        /// Add a message to be displayed in the StatusBarWindow, formatted as it would with
        /// a <see cref="System.String.Format"/>
        /// </summary>
        public void Post(string message, params object[] args)
        {
            // Messages that are empty or only whitespace after formatting are dropped.
            var formattedMessage = message.SafeFormat(args).Trim();
            if (!string.IsNullOrEmpty(formattedMessage))
            {
                _messageStream.OnNext(formattedMessage);
            }
        }
    }
}
