namespace ModestTree.Dalrelor
{
    // Steps when rebuilding the canvas.
    public enum MgCanvasUpdate
    {
        // Called before layout.
        Prelayout = 0,
        // Layout of each element's own children.
        Layout = 1,
        // Called after layout. Set vert sizes. (Right)
        LayoutLeftRightHorizontal = 2,
        // Called after layout. Set vert sizes. (Left)
        LayoutRightLeftHorizontal = 3,
        // Called after layout. Set vert sizes. (Top)
        LayoutTopDownVertical = 4,
        // Called after layout. Set vert sizes. (Down)
        LayoutBottomUpVertical = 5,
        // Called after everything has been laid out. Good place to destroy unactive elements.
        PostLayout = 6,
        // At this point the layout is final. Do any fix-up operations like touch up on text vert sizes etc. here.
        PreRender = 7,
        // Right at the end. Happens after all graphic rendering.
        LatePreRender = 8,
        // How many potential update jobs there are.
        MaxUpdateValue = 9
    }
}
