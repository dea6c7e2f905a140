namespace ModestTree.Dalrelor
{
    /// <summary>
    /// The control state and the event streams every Mgui control carries, for the
    /// MonoBehaviour-based controls.
    /// </summary>
    public partial class MgMonoControl
    {
        MgControlImpl _impl;

        protected MgControlImpl Impl => _impl ?? (_impl = new MgControlImpl(this));

        MgControlImpl IMgControlBase.Impl => Impl;

        MgElementImpl IMgElementBase.Impl => Impl;

        public IMgControlEvents Events => Impl.Events;
    }
}
