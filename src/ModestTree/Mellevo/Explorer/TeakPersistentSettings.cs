/*
 * Holds five mutable explorer settings, and the constructor calls Reset so every new instance
 * starts with all four flags true and a one-second skipped-input delay.
 */
using System;

namespace ModestTree.Mellevo.Explorer
{
    public class TeakPersistentSettings
    {
        public TeakPersistentSettings()
        {
            Reset();
        }

        public bool AnimationsEnabled
        {
            get;
            set;
        }

        public bool UserInputEnabled
        {
            get;
            set;
        }

        public TimeSpan SkippedInputDelay
        {
            get;
            set;
        }

        public bool HighlightsEnabled
        {
            get;
            set;
        }

        public bool GuiEnabled
        {
            get;
            set;
        }

        /// <summary>
        /// Overwrites all five properties, so calling it later restores the constructor's starting
        /// state.
        /// </summary>
        public void Reset()
        {
            AnimationsEnabled = true;
            UserInputEnabled = true;
            SkippedInputDelay = TimeSpan.FromSeconds(1);
            HighlightsEnabled = true;
            GuiEnabled = true;
        }
    }
}
