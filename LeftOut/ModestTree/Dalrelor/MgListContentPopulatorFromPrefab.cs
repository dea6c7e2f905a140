/*
 * On injection, gives the MgList found by GetComp on this object a row factory built from
 * RowPrefab, so list rows come from that prefab.
 */
using UnityEngine;
using ModestTree.Dalrelor;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Dalrelor
{
	public class MgListContentPopulatorFromPrefab : MonoBehaviour
	{
		public GameObject RowPrefab;

		[Inject]
		public void Construct(UiFactoryPrefabMock.Factory factoryFactory)
		{
			this.GetComp<MgList>().RowViewFactory = new UiFactoryListRowFactory(factoryFactory.Create(RowPrefab));
		}
	}
}
