using ModestTree.Dalrelor;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	//Carries the player back to the Frontend scene.
	public class LoadFrontendSignal
	{
		/// <summary>
		/// Each flag forces the matching login or lesson prompt on the frontend.
		/// </summary>
		public LoadFrontendSignal(bool resetUser, bool resetProject)
		{
			ResetUser = resetUser;
			ResetProject = resetProject;
		}

		public bool ResetUser { get; private set; }
		public bool ResetProject { get; private set; }
	}
}
