/*
 * Builds and checks the local folder where a sparse project is stored under the application's
 * persistent data path.
 */
using System.IO;
using UnityEngine;
using ModestTree;

namespace ModestTree.Frontend
{
    public static class FrontendProductUtil
    {
        static readonly string PipelineProjectPath = PathUtil.Combine("Pipeline", "Projects");

        /// <summary>
        /// For "Demo" and "42" this yields persistentDataPath/Pipeline/Projects/"Demo - 42".
        /// </summary>
        public static string GetProjectDirectoryForSparse(string projectName, string projectId)
        {
            return PathUtil.Combine(
                Application.persistentDataPath, PipelineProjectPath, string.Format("{0} - {1}", projectName, projectId));
        }

        public static bool ProjectDirectoryForSparseExists(string projectName, string projectId)
        {
            return Directory.Exists(GetProjectDirectoryForSparse(projectName, projectId));
        }
    }
}
