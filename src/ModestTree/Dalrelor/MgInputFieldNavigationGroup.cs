/*
 * Chains input fields so that Tab in one activates the next and selects all its text, wrapping
 * from the last field back to the first. Key subscriptions are collected on the group and released
 * by Dispose.
 */
using System.Collections;
using System.Collections.Generic;
using ModestTree;
using UniRx;

namespace ModestTree.Dalrelor
{
    public class MgInputFieldNavigationGroup
        : DisposableCollectorBase, IMgInputFieldNavigationGroup, IEnumerable<IMgInputField>
    {
        readonly List<IMgInputField> _inputFields = new List<IMgInputField>();

        public override void Dispose()
        {
            _inputFields.Clear();
            base.Dispose();
        }

        public void Add(IMgInputField inputField)
        {
            _inputFields.Add(inputField);
            // The count after adding is this field's index plus one, which is the index of the
            // field after it. With three fields, the third stores 3, and 3 % 3 sends Tab back to
            // the first.
            int currentIndex = _inputFields.Count;

            inputField.NavigationGroup = this;

            inputField.Events.KeyDown
                .Subscribe(args =>
                    {
                        OnInputFieldKeyDown(args, currentIndex);
                    }).AddTo(this);
        }

        public IEnumerator<IMgInputField> GetEnumerator()
        {
            return _inputFields.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        void OnInputFieldKeyDown(IMgKeyDownArgs args, int index)
        {
            // Key presses already used by another handler are ignored.
            if (args.IsUsed)
            {
                return;
            }

            if (args.KeyCode == MgKeys.Tab)
            {
                MoveToNext(index);
            }
        }

        void MoveToNext(int index)
        {
            var nextInput = _inputFields[index % _inputFields.Count];
            nextInput.ActivateInputField();
            nextInput.SelectAll();
        }
    }
}
