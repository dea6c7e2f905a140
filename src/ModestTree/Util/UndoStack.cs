/*
 * Holds a list of undo commands and an integer position, both public.
 */
using System.Collections.Generic;

namespace ModestTree.Util
{
    internal class UndoStack
    {
        public List<UndoCommand> History = new List<UndoCommand>();
        /// <summary>
        /// Starts at -1, which comes before index 0 of the empty History.
        /// </summary>
        public int CurrentPosition = -1;
    }
}
