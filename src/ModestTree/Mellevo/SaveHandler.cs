/*
 * Handler with an empty constructor whose Run does nothing.
 */
using ModestTree;
using Zenject;
using UnityEngine;
using UniRx;
using ModestTree.DorriZa;

namespace ModestTree.Mellevo
{
    public class SaveHandler
    {
        public SaveHandler()
        {
        }

        public void Run()
        {
        }
    }
}
