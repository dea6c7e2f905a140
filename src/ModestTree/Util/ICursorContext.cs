/*
 * Declares one query, IsActive, which implementers answer with a bool.
 */
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
  public interface ICursorContext
  {
    bool IsActive();
  }
}
