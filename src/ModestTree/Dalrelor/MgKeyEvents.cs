/*
 * Key event argument objects record the current and previous key state, the key code, the typed
 * character and the modifiers, which go to MgArgsBase. The state is fixed at construction, and
 * only Control can be reassigned afterwards. Down and press arguments can be marked used through a
 * one-way flag, and up arguments carry no such flag.
 */
using ModestTree.Dalrelor;
using Zenject;
using ModestTree.Util.Debugging;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Dalrelor
{
	public abstract class MgKeyArgsBase : MgArgsBase, IMgControlProvider
	{
	    /// <summary>
	    /// Only modifiers go to the base constructor; the other four values are stored here behind
	    /// private setters, so they stay as constructed.
	    /// </summary>
	    public MgKeyArgsBase(MgKeyState curState, MgKeyState prevState, KeyCode keyCode, char character, MgKeyModifiers modifiers) : base(modifiers)
	    {
	        Current = curState;
	        Previous = prevState;
	        KeyCode = keyCode;
	        Character = character;
	    }

        /// <summary>
        /// Unlike the other properties, Control has a public setter, so it is the one value that
        /// can be assigned or replaced after the arguments are built.
        /// </summary>
        public IMgControl Control
        {
            get;
            set;
        }

	    public MgKeyState Current
	    {
	        get;
	        private set;
	    }

	    public MgKeyState Previous
	    {
	        get;
	        private set;
	    }

	    public KeyCode KeyCode
	    {
	        get;
	        private set;
	    }

	    public char Character
	    {
	        get;
	        private set;
	    }
	}

	public class MgKeyDownArgs : MgKeyArgsBase, IMgUsableArgs
	{
		/// <summary>
		/// Starts false and only Use sets it, so once an event is used it stays used for the life
		/// of this object.
		/// </summary>
		bool _isUsed;

        public MgKeyDownArgs(
            MgKeyState curState, MgKeyState prevState, KeyCode keyCode, char character, MgKeyModifiers modifiers) 
          : base(curState, prevState, keyCode, character, modifiers)
	    {
	    }

	    public bool IsUsed
	    {
	    	get
	    	{
	    		return _isUsed;
	    	}
	    }

        /// <summary>
        /// Virtual so that a derived type can add behaviour, but the base version only raises the
        /// flag and tells nothing else about the use.
        /// </summary>
        public virtual void Use()
	    {
	        _isUsed = true;
	    }
	}

	public class MgKeyPressArgs : MgKeyArgsBase, IMgUsableArgs
	{
		bool _isUsed;

        public MgKeyPressArgs(
            MgKeyState curState, MgKeyState prevState, KeyCode keyCode, char character, MgKeyModifiers modifiers) 
          : base(curState, prevState, keyCode, character, modifiers)
	    {
	    }

	    public bool IsUsed
	    {
	    	get
	    	{
	    		return _isUsed;
	    	}
	    }

        /// <summary>
        /// Works the same as MgKeyDownArgs.Use: calling it again has no further effect, and IsUsed
        /// never goes back to false.
        /// </summary>
        public virtual void Use()
	    {
	        _isUsed = true;
	    }
	}

	/// <summary>
	/// Implements neither IMgUsableArgs nor Use, so a key-up cannot be marked used.
	/// </summary>
	public class MgKeyUpArgs : MgKeyArgsBase
	{
        public MgKeyUpArgs(
            MgKeyState curState, MgKeyState prevState, KeyCode keyCode, char character, MgKeyModifiers modifiers) 
          : base(curState, prevState, keyCode, character, modifiers)
	    {
	    }
	}
}
