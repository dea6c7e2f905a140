/*
 * Tests the undo system that UndoInstaller binds. Every change made inside an UndoWrapper.Start
 * block becomes one step on UndoManager, and Undo and Redo walk back and forth over those steps.
 * Plain values, lists, sets and dictionaries come from the same container, so they all record into
 * the same manager. Their add and remove streams report what undo and redo do to their contents.
 */
using System.Collections.Generic;
using ModestTree.Util;
using UniRx;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class CoreUtilsUndoTests
    {
        static DiContainer InstallUndo()
        {
            var container = new DiContainer();
            UndoInstaller.Install(container);
            return container;
        }

        [Fact]
        public void UndoAndRedoOfAChange()
        {
            var container = InstallUndo();
            var undoWrapper = container.Resolve<UndoWrapper>();
            var undoManager = container.Resolve<UndoManager>();
            var name = container.Resolve<Undoable<string>>();

            // Start returns a disposable scope, and every change made before the scope is disposed
            // is grouped into one step named by the description.
            using (undoWrapper.Start("Rename"))
            {
                name.Value = "Door";
            }

            Assert.True(undoManager.CanUndo);
            undoManager.Undo();
            // Undo gives back the string's starting value, which the test expects to be empty.
            Assert.Equal(string.Empty, name.Value);
            undoManager.Redo();
            Assert.Equal("Door", name.Value);
        }

        [Fact]
        public void UndoneListItemsAreToldAsRemovedAndRedoneOnesAsAdded()
        {
            var container = InstallUndo();
            var undoWrapper = container.Resolve<UndoWrapper>();
            var undoManager = container.Resolve<UndoManager>();
            var strokes = container.Resolve<UndoableFactory>().CreateList<string>();
            var told = new List<string>();
            strokes.AddStream.Subscribe(x => told.Add("+" + x));
            strokes.RemoveStream.Subscribe(x => told.Add("-" + x));

            // Two separate scopes make two steps, so each Undo below takes back one item.
            using (undoWrapper.Start("Draw"))
            {
                strokes.Add("a");
            }

            using (undoWrapper.Start("Draw"))
            {
                strokes.Add("b");
            }

            undoManager.Undo();
            Assert.Equal(new[] { "a" }, strokes);
            undoManager.Undo();
            Assert.Empty(strokes);
            undoManager.Redo();
            // Adding a, then b, told +a and +b. Undoing b, then a, told -b and -a. Redoing the
            // first step told +a again.
            Assert.Equal(new[] { "+a", "+b", "-b", "-a", "+a" }, told);
        }

        [Fact]
        public void RemovedSetItemsAndUndoneOnesAreToldToStreamSubscribersAlone()
        {
            var container = InstallUndo();
            var undoWrapper = container.Resolve<UndoWrapper>();
            var undoManager = container.Resolve<UndoManager>();
            var parts = container.Resolve<UndoableSet<string>>();
            var told = new List<string>();
            parts.AddedStream.Subscribe(x => told.Add("+" + x));
            parts.RemovedStream.Subscribe(x => told.Add("-" + x));

            using (undoWrapper.Start("Pick"))
            {
                parts.Add("a");
            }

            using (undoWrapper.Start("Drop"))
            {
                parts.Remove("a");
            }

            // Undoing the "Drop" step puts "a" back and tells the added stream. The later Clear
            // then tells the removal.
            undoManager.Undo();
            using (undoWrapper.Start("Clear"))
            {
                parts.Clear();
            }

            // Add, remove, undo of the remove, and clear give four events, one per change.
            Assert.Equal(new[] { "+a", "-a", "+a", "-a" }, told);
        }

        [Fact]
        public void AnUndoStepKeepsBracesOfItsDescriptionsArgument()
        {
            var container = InstallUndo();
            var undoWrapper = container.Resolve<UndoWrapper>();
            var undoManager = container.Resolve<UndoManager>();
            var name = container.Resolve<Undoable<string>>();

            // The argument itself contains braces. The step's text is formatted once, so the
            // braces must come through unchanged.
            using (undoWrapper.Start("Renamed to {0}", "{Door}"))
            {
                name.Value = "{Door}";
            }

            // Single also shows that the whole scope made exactly one step.
            Assert.Equal("Renamed to {Door}", Assert.Single(undoManager.UndoCommands).Description);
        }

        [Fact]
        public void UndoOfAReplacedDictionaryValueGivesTheOldOneBack()
        {
            var container = InstallUndo();
            var undoWrapper = container.Resolve<UndoWrapper>();
            var undoManager = container.Resolve<UndoManager>();
            var scores = container.Resolve<UndoableDictionary<string, int>>();

            using (undoWrapper.Start("Score"))
            {
                scores["ada"] = 1;
            }

            using (undoWrapper.Start("Score"))
            {
                // This one step both replaces a value and adds a key, so undo has to restore the
                // first key's old 1 and remove the new key entirely.
                scores["ada"] = 2;
                scores["bob"] = 3;
            }

            undoManager.Undo();

            Assert.Equal(1, scores["ada"]);
            Assert.False(scores.ContainsKey("bob"));
        }
    }
}
