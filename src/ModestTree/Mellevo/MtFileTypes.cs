namespace ModestTree.Mellevo
{
    /// <summary>
    /// Members take implicit values from their position, so inserting or reordering entries shifts
    /// every later value; append new types at the end if values are stored or serialized as
    /// numbers.
    /// </summary>
    public enum MtFileTypes
    {
        /// <summary>
        /// Unknown is value zero, so a default or uninitialised field of this type reads as Unknown
        /// rather than a real type.
        /// </summary>
        Unknown,    // Do not use. Means we haven't assigned a file type yet                 
        None,       // Files that are ignored, such as SSX4Tool.exe or things in the build folder

        Folder,

        Model,      // .obj / .fbx / .dae

        Image,      // .png / .jpg / .tga / .bmp

        Audio,      // .wav / .mp3 / .watson

        MtModel,    // Serialized format containing mesh, node hierarchy, animation, and textures

        MtMaterial,
        MtAnimation,
        MtImage,
        MtMesh,

        ParticleEffect,

        /// <summary>
        /// Ab-prefixed members describe asset bundle contents, with AbModelInfo being info rather
        /// than a bundle.
        /// </summary>
        AbModelInfo,    // serialized AssetInfo.cs, not a real asset
        AbModel,        // bundle that contains an FBX only
        AbScene,        // bundle that contains a Unity scene
        AbImage,        // bundle contains a single image
        AbSound,        // bundle contains a single sound

        UnityPackage,
        UnityScene,
        UnityModel,

        VsTemplate,
        VsClass,
        VsGraph,

        SetupNode,
        State,            // mellevo state file (*.state.3d)
        PublishedLesson,
        TeakScript,
        TeakAssembly,

        ExplorerLesson,   // A file that explorer can use to load a full lesson
        ExplorerPublish,  // A file that contains a list of URLs and destination paths. Usually used for updating Explorer lesson files.

        Video,

        Text,

        CSV,

        MtMeta,

        SharedAssets,   // Unity files that ship with the engine such as splash graphics.

        ElvaZoDefinition,
        ElvaZo,   //compressed skybox files

        PartDb,
        StateDb,

        XML,

        MtArObject,
        ArObject,  // Floatybox 3d object used by explorer ar, 
        PdfData,   // Metadata describing Floatybox 3d objects
        Workcard,  // Metadata describing Floatybox 3d object positioning and identifications
        MtHitpointTemplate, // Not actually a file, used to serialize hitpoint templates
        AbShared,  // Shared set of assets to properly load set part changes
        Binary,
        Skybox,
        AssetBundle,
        ModelAssetBundle,
        HeadlessModelAssetBundle,
        Mellevo,
        ThreeSixtyImage,
        ThreeSixtyVideo,
        Fbx,
        RawImage,
        Lesson,
        Assembly,
        Png,
        Jpg,
        Jpeg,
        Gif,
        Tga,
        Mp3,
        Wav,
        Mp4,
        Webm,
        Obj,
        Stl,
        Glb,
        Gltf,
        Nii,
        ScalerImage,
        Sprite,
        Prefab,
        Slesson,
        Xlesson,
        GalmeliaLesson,
        GuiLessonFile,
        XlfmPublishData,
        TeakAssemblyFile,
        ExplorerHitPointInfoTemplateFile,
    }
}
