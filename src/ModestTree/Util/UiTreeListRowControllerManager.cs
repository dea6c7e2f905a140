/*
 * Tags itself onto an MgTreeList. For every row added, it runs each registered controller factory
 * and collects the resulting IDisposables in a DisposeGroup stored on the row. Removing the row
 * flushes that group, which disposes the row's controllers. Factories must be registered while the
 * tree has no rows, since rows added earlier never get controllers from later factories. Dispose
 * removes the tree tag and then defers to the base class, to which the stream subscriptions were
 * added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Dalrelor;
using UniRx;
using Zenject;

namespace ModestTree.Util
{
    // Convenience class for adding controllers for rows to mgui trees
    public class UiTreeListRowControllerManager : DisposableCollectorBase
    {
        /// <summary>
        /// Tag keys: one for finding this manager on the tree, one for each row's controller group.
        /// </summary>
        const int TreeListTagId = 724582291;
        const int ControllerRowTag = 512447576;

        readonly MgTreeList _treeList;
        readonly List<IFactory<IMgTreeListRowModel, IDisposable>> _controllerFactories
            = new List<IFactory<IMgTreeListRowModel, IDisposable>>();

        public UiTreeListRowControllerManager(MgTreeList treeList)
        {
            _treeList = treeList;

            treeList.RowAddedStream.Subscribe(OnRowAdded).AddTo(this);
            treeList.RowRemovedStream.Subscribe(OnRowRemoved).AddTo(this);
            treeList.AddTag(TreeListTagId, this);
        }

        public override void Dispose()
        {
            _treeList.RemoveTag(TreeListTagId);
            base.Dispose();
        }

        /// <summary>
        /// Lets code holding only the tree reach its manager through the tag added in the
        /// constructor.
        /// </summary>
        public static UiTreeListRowControllerManager Get(MgTreeList treeList)
        {
            return treeList.GetTag<UiTreeListRowControllerManager>(TreeListTagId);
        }

        public void AddRowControllerFactory(
            IFactory<IMgTreeListRowModel, IDisposable> factory)
        {
            // Rows that already exist would silently miss this factory, so registering one is only
            // allowed on an empty tree.
            Assert.That(!_treeList.Rows.Any());
            _controllerFactories.Add(factory);
        }

        void OnRowAdded(IMgTreeListRowModel rowModel)
        {
            DisposeGroup rowControllers;

            // A row that already carries a group from an earlier add reuses it instead of adding a
            // second tag.
            if (!rowModel.TryGetTag(ControllerRowTag, out rowControllers))
            {
                rowControllers = new DisposeGroup();
                rowModel.AddTag(ControllerRowTag, rowControllers);
            }

            // Controllers are created in registration order, so a controller can find controllers
            // from earlier factories already tagged on the row.
            for (int i = 0; i < _controllerFactories.Count; i++)
            {
                rowControllers.Add(_controllerFactories[i].Create(rowModel));
            }
        }

        void OnRowRemoved(IMgTreeListRowModel rowModel)
        {
            DisposeGroup rowControllers;

            if (rowModel.TryGetTag(ControllerRowTag, out rowControllers))
            {
                // The group is flushed but left tagged on the row, so a later OnRowAdded for the
                // same row finds and refills it.
                rowControllers.Flush();
            }
        }
    }
}
