/*
 * Builds a lesson-list panel inside a given RectTransform, fills it with lesson paths read from a
 * project's file manifest, and lets the user pick one lesson. Zenject calls the constructor and
 * then Construct, which creates the view and wires resizing. Show asserts the view exists, so
 * Construct must run first. Pressing a row marks that lesson as the only selected one and pushes
 * its path through SelectedLessonSubject. Whenever the root's dimensions change or the panel is
 * shown, the splash background image is resized to fit the available area.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using ModestTree.Util;
using ModestTree.Dalrelor;
using ModestTree.Mellevo;
using Zenject;
using UniRx;

namespace ModestTree.Frontend
{
    public class AnonymousLessonHandler : DisposableCollectorBase
    {
        class View
        {
            [UiTagRoot]
            public IMgControl Root { get; private set; }

            [UiTag("LessonsPanel")]
            public IMgControl LessonsPanel { get; private set; }

            [UiTag("NoLessonsText")]
            public IMgText NoLessonsText { get; private set; }

            [UiTag("LessonList")]
            public IMgList LessonList { get; private set; }

            [UiTag("LessonsHeaderText")]
            public IMgText LessonsHeaderText { get; private set; }

            [UiTag("SplashBackgroundImage")]
            public IMgImage SplashBackgroundImage { get; private set; }
        }

        readonly RectTransform _root;
        readonly IUiFactory _uiFactory;
        readonly FileManifestCache _fileManifestCache;
        View _view;
        /// <summary>
        /// Null until the first valid row press; SelectLesson replaces it and clears the previous
        /// model's IsSelected flag.
        /// </summary>
        ProjectSelector.LessonModel _selectedLesson;
        RectTransformChangeListener _changeListener;

        /// <summary>
        /// Emits the path of each newly selected lesson, including when the same lesson is pressed
        /// again.
        /// </summary>
        public readonly Subject<string> SelectedLessonSubject = new Subject<string>();

        public AnonymousLessonHandler(
            RectTransform root,
            IUiFactory uiFactory,
            FileManifestCache fileManifestCache)
        {
            _root = root;
            _uiFactory = uiFactory;
            _fileManifestCache = fileManifestCache;
        }

        /// <summary>
        /// Must only be read after a lesson has been selected, because _selectedLesson is null
        /// before that and the getter dereferences it.
        /// </summary>
        public string SelectedLessonPath
        {
            get { return _selectedLesson.Path.Value; }
        }

        [Inject]
        public void Construct()
        {
            _view = _uiFactory.Create(_root).CreateView<View>();

            _view.Root.RectTransform.FillToParent();

            // The listener sits on the root's GameObject, so any layout change of the root re-fits
            // the splash image.
            _changeListener = _root.gameObject.AddComponent<RectTransformChangeListener>();
            _changeListener.RectTransformDimensionsChange += CenterBackgroundImage;

            _view.LessonList.FixedRowCount = 6;
        }

        public void Show()
        {
            Assert.IsNotNull(_view);
            _view.Root.gameObject.SetActive(true);
            CenterBackgroundImage();
        }

        public void Hide()
        {
            _view.Root.gameObject.SetActive(false);
        }

        public override void Dispose()
        {
            // Unsubscribes before the view is destroyed so a late dimension change does not call
            // CenterBackgroundImage on a torn-down view.
            _changeListener.RectTransformDimensionsChange -= CenterBackgroundImage;

            if (_view != null && _view.Root != null)
            {
                GameObject.Destroy(_view.Root.gameObject);
            }

            base.Dispose();
        }

        public class Factory : PlaceholderFactory<RectTransform, AnonymousLessonHandler>
        {
        }

        /// <summary>
        /// Rows are cleared before anything else, so a null or empty project path returns an empty
        /// list with no rows. Paths are then ordered with a natural comparer, so for example
        /// "Lesson2" sorts before "Lesson10".
        /// </summary>
        public async Task<List<string>> UpdateLessonList(string projectPath)
        {
            _view.LessonList.ClearRows();
            _view.LessonList.SetScroll(1.0f);
            var lessonList = new List<string>();

            if (string.IsNullOrEmpty(projectPath))
            {
                return lessonList;
            }

            await GetLessonList(projectPath, lessonList);

            foreach (var lessonPath in lessonList.OrderBy(x => x, new NaturalOrderStringComparer()))
            {
                var lessonModel = new ProjectSelector.LessonModel();
                lessonModel.Path.Value = lessonPath;
                // The display name is the bare file name, so "Lessons/Intro.prefab" shows as
                // "Intro".
                lessonModel.Name.Value = Path.GetFileNameWithoutExtension(PathUtil.NormalizePath(lessonPath));

                var row = _view.LessonList.AddRow<ProjectSelector.LessonModel>(lessonModel);
                // Both subscriptions are tied to the row's view disposables, so they end when that
                // row's view goes away.
                row.ViewAttachedStream.Subscribe(_ => lessonModel.HookupView(row)).AddTo(row.ViewDisposables);
                row.Events.ControlPress.Subscribe(_ => SelectLesson(lessonModel)).AddTo(row.ViewDisposables);
            }

            // The empty-state text shows only when no row was added.
            _view.NoLessonsText.gameObject.SetActive(_view.LessonList.Rows.IsEmpty());
            return lessonList;
        }

        /// <summary>
        /// Fills lessonList in place with the source project path of every listable prefab entry.
        /// When a language is given and at least one entry matches it case-insensitively, only
        /// matches are kept; if none match, all entries are kept. The same path can appear more
        /// than once when several entries share a source.
        /// </summary>
        async Task GetLessonList(string projectPath, List<string> lessonList, string language =  null)
        {
            var fileManifest = await _fileManifestCache.Lookup(projectPath);

            // An unknown project leaves lessonList unchanged, so the caller ends up with no rows.
            if (fileManifest == null)
            {
                return;
            }

            var searchResults =
                fileManifest.FindListableEntriesByType(MtFileTypes.Prefab);

            if (!string.IsNullOrEmpty(language))
            {
                var filteredResults = searchResults.Where(cur => StringExtensions.CaseInsensitiveEquals(cur.Language, language));

                if (filteredResults.Any())
                {
                    searchResults = filteredResults;
                }
            }

            lessonList.AddRange(
                searchResults
                    .OrderBy(cur => fileManifest.FindSource(cur.Source).ProjectPath, new NaturalOrderStringComparer())
                    .ThenBy(cur => cur.Language)
                    .Select(cur => fileManifest.FindSource(cur.Source).ProjectPath));
        }

        private void SelectLesson(ProjectSelector.LessonModel lessonModel)
        {
            // Presses on a null or invalid lesson are ignored and do not change the current
            // selection.
            if (lessonModel == null || !lessonModel.IsValid.Value)
            {
                return;
            }

            if (_selectedLesson != null)
            {
                _selectedLesson.IsSelected.Value = false;
            }

            lessonModel.IsSelected.Value = true;
            _selectedLesson = lessonModel;
            SelectedLessonSubject.OnNext(lessonModel.Path.Value);
        }

        void CenterBackgroundImage()
        {
            // Returns early when the view or its sprite is missing, such as a dimension change
            // arriving before Construct has set the view.
            var splashImage = _view?.SplashBackgroundImage;

            if (splashImage == null || splashImage.Sprite == null)
            {
                return;
            }

            var originalSplashSize = new Vector2(splashImage.Sprite.texture.width, splashImage.Sprite.texture.height);
            var availableSpace = _view.Root.RectTransform.rect.size;

            // The target size comes from the sprite texture's pixel size and the root rect's
            // current size.
            Vector2 envelope = availableSpace.GetBestFitEnvelopeSize(originalSplashSize);

            // Both axes use middle anchors with zero offset, so the image stays centered at the
            // envelope size.
            splashImage.RectTransform.SetRect(HorzAnchor.Middle, HorzEdge.Middle, 0.0f, envelope.x);
            splashImage.RectTransform.SetRect(VertAnchor.Middle, VertEdge.Middle, 0.0f, envelope.y);
        }
    }
}
