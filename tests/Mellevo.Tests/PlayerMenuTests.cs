using System.Linq;
using ModestTree.Dalrelor;
using ModestTree.Mellevo;
using ModestTree.Mellevo.Explorer;
using ModestTree.Util;
using UnityEngine;
using Xunit;
using Zenject;
using Assert = Xunit.Assert;

namespace Mellevo.Tests
{
    public class PlayerMenuTests
    {
        static PlayerLessonTests.BuiltPlayer Build()
        {
            return PlayerLessonTests.BuildPlayer(PlayerLessonTests.MakeLesson(PlayerLessonTests.State("Intro"), PlayerLessonTests.State("Engine")));
        }

        // The user clicks the control with the mouse on the menu's canvas.
        static void Press(PlayerLessonTests.BuiltPlayer built, object control)
        {
            built.Frames(1);
            MouseInput.Click((Component)control, () => built.Frames(2));
        }

        // The shown row of a list under the root whose main tag the condition takes.
        static IMgListRowModel Row(Transform root, System.Func<object, bool> condition)
        {
            return root.GetComponentsInChildren<MgList>().SelectMany(list => list.Rows)
                .Single(row => row.View != null && condition(row.Tags.MainTag));
        }

        [Fact]
        public void InitPlayerRunsThroughToTheMenuShown()
        {
            using var built = Build();

            Assert.True(built.Player.IsLoaded.Value);
            var ui = built.Resolve<PlayerUiFacade>().PlayerUi;
            Assert.True(ui.IsViewInitialized.Value);
            Assert.True(ui.View.Root.gameObject.activeInHierarchy);
        }

        [Fact]
        public void ThePartsTreesExpandIconsOpenTheirRows()
        {
            using var built = Build();
            var view = built.Resolve<PlayerUiFacade>().PlayerUi.View;
            built.Frames(1);

            // The parts list opens its tree, each part collapsed. The user opens the top row and
            // the part under it by their expand icons (the tree shows an opened row's children in
            // the next frame), then closes the top row by its icon, above the part's.
            var parts = view.MenuBar.View.List.Rows
                .Single(row => ((MenuBar.MenuOptionModel)row.Tags.MainTag).Option == MenuBar.MenuOption.PartsList).View.Root;
            Press(built, parts);
            var top = ((MgTreeList)view.LeftContentTreeView).RootRow.Children.Single();
            Press(built, top.View.Registry.Get<MgUiControl>("img_IconButton"));
            Assert.True(top.IsExpanded);
            built.Frames(1);
            var part = top.Children.Single();
            Press(built, part.View.Registry.Get<MgUiControl>("img_IconButton"));
            Assert.True(part.IsExpanded);
            built.Frames(1);
            var housing = part.Children.Single();
            Assert.NotNull(housing.View);
            // A press on the row's middle, where the tree shows it, selects its part.
            Press(built, housing.View.Root);
            Assert.Same(housing.Tags.MainTag, Assert.Single(built.Resolve<SceneManager>().SceneObjectViews, view => view.IsSelected));
            Press(built, top.View.Registry.Get<MgUiControl>("img_IconButton"));

            Assert.False(top.IsExpanded);
            Assert.True(part.IsExpanded);
        }

        // The settings panel's page chosen on its nav bar.
        static void Page(PlayerLessonTests.BuiltPlayer built, Transform settings, PlayerUiSettingsNavBar.NavButton page)
        {
            Press(built, Row(settings, tag => tag is PlayerUiSettingsNavBar.NavBarButtonModel nav && nav.ButtonType == page).View.Root);
            built.Frames(2);
        }

        [Fact]
        public void TheSettingsPanelsCameraPageSwitchesTheCameraModeAndItsLessonsPageLoadsTheProjectsOtherLesson()
        {
            // The program's player, launched on a project of two lessons.
            using var launched = PlayerLaunchTests.Launch(PlayerLessonTests.MakeLesson(PlayerLessonTests.State("Intro")), null,
                other: PlayerLessonTests.MakeLesson(PlayerLessonTests.State("Other")));
            var built = new PlayerLessonTests.BuiltPlayer { Container = launched.Player };
            var view = built.Resolve<PlayerUiFacade>().PlayerUi.View;
            var settings = view.SettingsPanelRect.transform;

            Press(built, view.OpenSettingsButton);
            built.Frames(2);
            // The settings view's panel stands in the middle of its parent, where its fitter aligns it.
            var fitted = (RectTransform)settings.GetComponentsInChildren<MgAspectRatioFitter>().Single(fitter => fitter.transform != settings).transform;
            Assert.Equal(((RectTransform)fitted.parent).rect.center.y, fitted.localPosition.y + fitted.rect.center.y, 1);
            Page(built, settings, PlayerUiSettingsNavBar.NavButton.Camera);
            Press(built, Row(settings, tag => tag is PlayerUiSettingsList.ListRowModel row
                && Equals(row.Data, CameraSettingsData.CameraType.Fixed)).View.Root);
            Assert.Equal(CameraSettingsData.CameraType.Fixed, built.Resolve<ExplorerSceneController>().ActiveCameraType.Value);

            Page(built, settings, PlayerUiSettingsNavBar.NavButton.Lessons);
            Press(built, Row(settings, tag => tag is PlayerUiSettingsList.ListRowModel row && row.Label == "Other lesson").View.Root);
            for (var frame = 0; frame < 600 && launched.Player?.Resolve<StateManager>().ActiveState?.Name != "Other"; frame++)
            {
                built.Frames(1);
            }

            Assert.Equal("Other", launched.Player?.Resolve<StateManager>().ActiveState?.Name);
        }

        [Fact]
        public void TheBracketKeysStepThroughTheLessonsStates()
        {
            using var built = Build();
            var states = built.Resolve<StateManager>();

            // The input manager compares each frame's keys with the last frame's.
            built.Frames(1);
            Input.SetKey(KeyCode.RightBracket, true);
            try
            {
                built.Frames(1);
            }
            finally
            {
                Input.SetKey(KeyCode.RightBracket, false);
            }

            Assert.Equal("Engine", states.ActiveState.Name);
        }

        [Fact]
        public void AHotspotsTextOpensItsInfoWindowWithItsTitleAndText()
        {
            var intro = PlayerLessonTests.State("Intro");
            var id = new Pid(0, "Hotspot");
            var hotspot = intro.GetHitPointChangeData(id, true);
            hotspot.Name = "Valve";
            hotspot.LayerChanges.Add(new HitPointTextLayerChangeData
            {
                LayerId = HitPointUpgradeDefaults.TextLayer.LayerId, TextInteractable = true,
                TextActionData = new ActionData { ActionType = ActionData.ActionTypes.DisplayInfo, Title = "Valve", Description = "Turn it to open the line." },
            });
            using var built = PlayerLessonTests.BuildPlayer(PlayerLessonTests.MakeLesson(intro, PlayerLessonTests.State("Engine")));
            built.Frames(2);

            // The hotspot's text stands in the scene at its 3-D place: the mouse clicks where the
            // camera shows it.
            var layer = built.Resolve<SceneManager>().GetHitPointView(id).GameObject.GetComponentsInChildren<MgButton>()
                .Single(button => button.name.StartsWith("Text layer"));
            var shown = built.Resolve<PlayerCamera>().UnityCamera.WorldToScreenPoint(layer.transform.position);
            MouseInput.Click(new Vector2(shown.x, shown.y), MouseButtons.Left, () => built.Frames(2));

            var window = built.Resolve<PlayerUiFacade>().PlayerUi.View.MenuWindowParentPanel.transform.GetComponentsInChildren<MgText>()
                .Where(text => text.gameObject.activeInHierarchy).Select(text => text.Text).ToList();
            Assert.Contains("Valve", window);
            Assert.Contains("Turn it to open the line.", window);
        }
    }
}
