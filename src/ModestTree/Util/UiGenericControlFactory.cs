/*
 * Gathers the shared UI control factories, each injected by an id.
 * UiGenericControlFactoryInstaller limits these bindings to this class, so the ids resolve here
 * and nowhere else.
 */
using System.Collections.Generic;
using UnityEngine;
using ModestTree.Dalrelor;
using Zenject;
using UniRx;

namespace ModestTree.Util
{
    public class UiGenericControlFactory
    {
        [Inject(Id = "VerticalLayoutGroup")]
        public IUiFactory VerticalLayoutGroup
        {
            get;
            // The private setter is enough because the container fills these properties through
            // their Inject attributes.
            private set;
        }
		
        [Inject(Id = "Button")]
        public IUiFactory Button
        {
            get;
            private set;
        }

        [Inject(Id = "Text")]
        public IUiFactory Text
        {
            get;
            private set;
        }

        [Inject(Id = "List")]
        public IUiFactory List
        {
            get;
            private set;
        }

        [Inject(Id = "ScrollPanel")]
        public IUiFactory ScrollPanel
        {
            get;
            private set;
        }

        /// <summary>
        /// The property name differs from its id: TreeList is filled by the binding with id "Tree".
        /// </summary>
        [Inject(Id = "Tree")]
        public IUiFactory TreeList
        {
            get;
            private set;
        }

        [Inject(Id = "InputField")]
        public IUiFactory InputField
        {
            get;
            private set;
        }

        [Inject(Id = "Dropdown")]
        public IUiFactory Dropdown
        {
            get;
            private set;
        }
    }
}
