/*
 * Registers asset loaders for four file types, so lesson, teak assembly and hit point template
 * files are read as XML and publish data is read as binary, each into its matching data class.
 */
using ModestTree.Teak.Engine;
using Zenject;
using ModestTree.Mellevo;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerAssetLoadersInstaller : Installer<ExplorerAssetLoadersInstaller>
    {

        public override void InstallBindings()
        {
            Container.InstallAssetLoader<LessonData, XmlAssetLoader<LessonData, LessonData>>(MtFileTypes.GuiLessonFile);
            Container.InstallAssetLoader<PublishData, BinaryAssetLoader<PublishData, PublishData>>(MtFileTypes.XlfmPublishData);
            Container.InstallAssetLoader<TeakAssembly, XmlAssetLoader<TeakAssembly, TeakAssembly>>(MtFileTypes.TeakAssemblyFile);
            Container.InstallAssetLoader<HitPointTemplateData, XmlAssetLoader<HitPointTemplateData, HitPointTemplateData>>(MtFileTypes.ExplorerHitPointInfoTemplateFile);
        }

    }
}
