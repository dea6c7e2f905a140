using UnityEngine;

namespace ModestTree.Util
{
	// Represents the main loader calling into each type object
	// to construct ui objects
	public interface IUiFactory
	{
		/// <summary>
		/// Key identifying which factory this is; only the interface declares it, so how keys are
		/// matched is up to the caller.
		/// </summary>
		string Key {
			get;
		}

		/// <summary>
		/// Both overloads hand back the registry that owns the created objects; Despawn takes that
		/// same registry back.
		/// </summary>
		IUiRegistry Create(Transform parent = null);

		void Despawn(IUiRegistry reg);
	}
}
