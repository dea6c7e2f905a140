/*
 * Registers XML asset loaders for lesson and publish data, each keyed by its MtFileTypes entry.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerAssetLoadersInstaller : Installer<ExplorerAssetLoadersInstaller>
    {
        public override void InstallBindings()
        {
            Container.InstallAssetLoader<LessonData, XmlAssetLoader<LessonData>>(MtFileTypes.Lesson);
            Container.InstallAssetLoader<PublishData, XmlAssetLoader<PublishData>>(MtFileTypes.Publish);
        }
    }
}
