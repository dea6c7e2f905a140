using System;
using ModestTree.Dalrelor;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	//Causes the player to load a story
	public class LoadLessonSignal
	{
		/// <summary>
		/// Identifies the lesson to load by key.
		/// </summary>
		public LoadLessonSignal(Guid lessonKey)
		{
			LessonKey = lessonKey;
		}

		public Guid LessonKey { get; private set; }
	}
}
