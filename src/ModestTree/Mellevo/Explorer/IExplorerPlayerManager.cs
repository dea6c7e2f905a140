/*
 * Declares one asynchronous operation that preloads a project's manifest and a lesson identified
 * by its source key.
 */
using System.Threading.Tasks;
using ModestTree.Mellevo;
using ModestTree.Util;
using UnityEngine.SceneManagement;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public interface IExplorerPlayerManager
    {
        Task PreloadManifestAndLesson(string projectPath, SourceKey lessonSourceKey);
    }
}
