/*
 * Startup test runner that hands its Run coroutine to the AsyncProcessor when Zenject calls
 * Initialize. Its helpers scan the project's data folder for layout JSON files under the UI
 * resource root and take a UI key from each file's parent folder name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ModestTree;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace ModestTree.Util
{
    public class UiStartupTestsRunner : IInitializable
    {
        readonly AsyncProcessor _asyncProcessor;

        public UiStartupTestsRunner(AsyncProcessor asyncProcessor)
        {
            _asyncProcessor = asyncProcessor;
        }

        public void Initialize()
        {
            _asyncProcessor.Process(Run());
        }

        List<string> GetAllUiKeys()
        {
            var keys  = new List<string>();

            foreach (string path in GetAllLayoutFilePaths())
            {
                // 'Assets/Resources/<root>/MainMenu/layout.json' yields 'MainMenu', the folder
                // that directly holds the file.
                keys.Add(Path.GetFileName(Path.GetDirectoryName(path)));
            }

            return keys;
        }

        List<string> GetAllLayoutFilePaths()
        {
            // Matches JSON files exactly one folder below the resource root. Paths are changed to
            // forward slashes before matching, so the pattern only needs '/'.
            var regex = new Regex(".*Resources/{0}/[^\\/]*/[^\\/]*.json$".Fmt(UiBuilder.RootResourceDir), RegexOptions.Singleline);

            return Directory.GetFiles(Application.dataPath, "*.json", SearchOption.AllDirectories)
                .Select(x => x.Replace("\\", "/")).ToList().Where(x => regex.IsMatch(x)).ToList();
        }

        IEnumerator Run()
        {
            throw Assert.CreateException("ALEXTODO");
        }

        IEnumerator OpenAndCloseUi(string uiKey, string rootId)
        {
            Log.Trace("Testing UI with key '{0}' and root '{1}'", uiKey, rootId);

            throw Assert.CreateException("ALEXTODO");
        }

        [Serializable]
        public class Settings
        {
            public Canvas Canvas;
            public float WaitSeconds;
        }
    }
}
