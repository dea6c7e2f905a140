using UniRx;

namespace ModestTree.DorriZa
{
    // The one, two and three button popups as PopupNButtons: a button's index is its place from the
    // left, the same number as its choice.
    public partial class PopupOneButton
    {
        public override void SetButtonLabel(int index, string label)
        {
            ButtonLabel = label;
        }

        public override IObservableRx<int> ResultIntStream => ResultStream.Select(x => (int)x.Choice);
    }

    public partial class PopupTwoButtons
    {
        public override void SetButtonLabel(int index, string label)
        {
            if (index == 0) LeftButtonLabel = label;
            else RightButtonLabel = label;
        }

        public override IObservableRx<int> ResultIntStream => ResultStream.Select(x => (int)x.Choice);
    }

    public partial class PopupThreeButtons
    {
        public override void SetButtonLabel(int index, string label)
        {
            if (index == 0) LeftButtonLabel = label;
            else if (index == 1) MiddleButtonLabel = label;
            else RightButtonLabel = label;
        }

        public override IObservableRx<int> ResultIntStream => ResultStream.Select(x => (int)x.Choice);
    }
}
