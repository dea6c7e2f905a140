/*
 * Builds a selectable lesson list from the file manifest on top of a PlayerUiSettingsList, marking
 * the currently loaded lesson. Rows are built once in Construct and sorted by label, and Show and
 * disposal are passed to the inner list. A clicked row changes the lesson through a server command
 * when connected, or through a local load signal when not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class PlayerUiLessonList : DisposableCollectorBase
    {
        private readonly PlayerUiSettingsList.Factory _settingsListFactory;
        private readonly ExplorerClient _explorerClient;
        private readonly FileManifest _fileManifest;
        /// <summary>
        /// Matched against both an entry's key and its source, so either can mark the current
        /// lesson as selected.
        /// </summary>
        private readonly Guid _currentLessonAssetKey;
        private readonly SignalBus _signalBus;
        private readonly Transform _parent;

        private PlayerUiSettingsList _lessonList;

        public bool Show
        {
            get { return _lessonList.Show; }
            set
            {
                _lessonList.Show = value;
            }
        }

        public PlayerUiLessonList(
            PlayerUiSettingsList.Factory settingsListFactory,
            ExplorerClient explorerClient,
            FileManifest fileManifest,
            Guid lessonAssetKey,
            SignalBus signalBus,
            Transform parent)
        {
            _settingsListFactory = settingsListFactory;
            _explorerClient = explorerClient;
            _fileManifest = fileManifest;
            _currentLessonAssetKey = lessonAssetKey;
            _signalBus = signalBus;
            _parent = parent;
        }

        [Inject]
        public void Construct()
        {
            _lessonList = _settingsListFactory.Create(_parent);

            PopulateLessonList();
        }

        public override void Dispose()
        {
            _lessonList.Dispose();

            base.Dispose();
        }

        /// <summary>
        /// Entries that fail to resolve or are invalid get no row. A label is the source's project
        /// path file name without extension; e.g. "a/b/Intro.txt" gives "Intro".
        /// </summary>
        private void PopulateLessonList()
        {
            var lessonRowModels = new List<PlayerUiSettingsList.ListRowModel>();
            foreach (var lesson in _fileManifest.FindListableEntriesByType(MtFileTypes.Lesson))
            {
                var validatedLesson = _fileManifest.ResolveEntry(lesson);
                if (validatedLesson == null || !validatedLesson.IsValid)
                {
                    continue;
                }
                
                var lessonRowModel = new PlayerUiSettingsList.ListRowModel();
                var source = _fileManifest.FindSource(lesson.Source);
                lessonRowModel.Label = Path.GetFileNameWithoutExtension(PathUtil.NormalizePath(source.ProjectPathName));

                lessonRowModel.OnClicked.Subscribe(_ => SwitchLesson(lesson)).AddTo(this);
                lessonRowModel.IsSelected = lesson.Key == _currentLessonAssetKey || lesson.Source == _currentLessonAssetKey;
                lessonRowModels.Add(lessonRowModel);
            }

            // Rows are sorted by label with NaturalOrderStringComparer before being handed to the
            // list in one call.
            _lessonList.UpdateList(lessonRowModels.OrderBy(x => x.Label, new NaturalOrderStringComparer()).ToList());
        }

        /// <summary>
        /// Both paths use the entry's Source GUID, not its own key.
        /// </summary>
        private void SwitchLesson(FileManifestEntry lessonFile)
        {
            if (_explorerClient.IsConnected.Value)
            {
                _explorerClient.IssueChangeLessonCommand(lessonFile.Source);
            }
            else
            {
                _signalBus.Fire(new LoadLessonSignal(lessonFile.Source));
            }
        }

        /// <summary>
        /// Zenject placeholder taking the parent transform, the manifest and the current lesson's
        /// key, in that order.
        /// </summary>
        public class Factory : PlaceholderFactory<Transform, FileManifest, Guid, PlayerUiLessonList>
        {
        }
    }
}
