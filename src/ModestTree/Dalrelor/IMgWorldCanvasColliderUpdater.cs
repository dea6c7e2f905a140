using UnityEngine;

namespace ModestTree.Dalrelor
{
    // This interface is mostly for internal Mgui use but can be used by external users
    // So that we can update the bounding boxes for our 3DCanvas renderer
    //
    // We have a single global generic implementation of this interface for the easy (but
    // less efficient) approach of updating the entire world canvas content area
    //
    // However, it might also be advantageous to have specialized implementations
    // of this interface to update only the area that changed.  This is especially
    // easy for widgets using the unity renderer to do, since they already know
    // which part they modified.
    //
    // THis should only be called from Update, and in the widget that it belongs to
    public interface IMgWorldCanvasColliderUpdater
    {
        /// <summary>
        /// Returns the collider that was updated for the given canvas.
        /// </summary>
        Collider UpdateCollider(MgCanvas canvas);
    }
}
