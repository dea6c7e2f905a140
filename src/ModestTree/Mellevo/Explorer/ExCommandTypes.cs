/*
 * Lists the kinds of command carried in ExCommandMessage.Type. The values are implicit, counting
 * from 0 in declaration order, and go over the wire as an int, so inserting or reordering entries
 * changes what peers read.
 */
namespace ModestTree.Mellevo.Explorer
{
    public enum ExCommandTypes
    {
        SetPresenter,
        ChangeSlide,
        LoadLesson,
        HideDisplay,
        ToolLaserPointerTargetUpdated,
        StartDummySceneObjectMove,
        EndDummySceneObjectMove,
        StartSceneObjectMove,
        EndSceneObjectMove,
        SceneObjectViewChange,
        StateDataChange,
        TriggerAction,
        DrawShapeAdd,
        ShapesClear,
        GroupTeleport,
        PlaceBeacon,
        BeaconLightsEnabled,
        RemoveBeacon,
        KickUser,
        MuteUser,
    }
}
