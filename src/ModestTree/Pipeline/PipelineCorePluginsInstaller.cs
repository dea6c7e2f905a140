/*
 * Installs the core pipeline plugin. It first runs MetaSerializationInstaller on its container,
 * then binds two directory-scanner importers, an XML serializer for the .platforms extension and a
 * set of commands. Each binding gets a fixed Guid literal, binding keys built from BindingKey
 * presets or from an extension or type, a dotted identifier and a slash-separated label. The
 * commands cover general pipeline actions, opening files, folder creation, file-system edits, push
 * and pull, and external import.
 */
using System;
using System.IO;
using ModestTree.Mellevo;
using Zenject;

namespace ModestTree.Pipeline
{
    public class PipelineCorePluginsInstaller : PipelinePluginInstaller
    {
        /// <summary>
        /// Returns the constant 1 for the version that the PipelinePluginInstaller base declares.
        /// </summary>
        public override int Version { get { return 1; } }

        public override void InstallBindings()
        {
            // Runs first so that the pipeline's meta types, including the PipelinePlatforms enum
            // named by the XML serializer binding below, have serializers in this Container before
            // the plugin bindings are added.
            MetaSerializationInstaller.Install(Container);

            // The two scanners differ only in class, Guid, identifier and label. Both are keyed on
            // BindingKey.DefaultDirectory and pass null and true as their last two arguments.
            InstallPipelineImporter<ProjectDirectoryScanner>(
                new Guid("0C0A367A-5451-4D6C-9BBD-80BE38586B7D"),
                BindingKey.DefaultDirectory, "Pipeline.ProjectFolder",
                "Project Folder", null, true);
            InstallPipelineImporter<SharedDirectoryScanner>(
                new Guid("425279BC-6801-44CA-99CD-62F1F5A126BE"),
                BindingKey.DefaultDirectory, "Pipeline.SharedFolder",
                "Shared Folder", null, true);

            // Pairs the .platforms extension key with the PipelinePlatforms type key through the
            // XML serializer, with both trailing flags set to true.
            InstallPipelineXmlSerializer(
                new Guid("c7963e71-e35c-4020-b187-885ecb14d6f1"),
                BindingKey.FromExtension(".platforms"),
                BindingKey.FromType<PipelinePlatforms>(),
                true, true);

            // Pipeline general commands.
            InstallPipelineCommand<CleanProductionsCommand>(
                new Guid("09ebf678-28f8-45c7-9871-bf88081d48c7"),
                BindingKey.DefaultWildcard, BindingKey.None, "Pipeline.Clean", null,
                "Pipeline/Clean Productions");
            InstallPipelineCommand<ForceReimportCommand>(
                new Guid("cff759b1-4b70-49e4-88f1-a3d432a9df14"),
                BindingKey.DefaultWildcard, BindingKey.None, "Pipeline.Reimport", null,
                "Pipeline/Force Reimport");
            // The clean, reimport, rebuild and toolchain commands share the Pipeline. identifier
            // prefix and the Pipeline/ label prefix, and all of them take DefaultWildcard and
            // BindingKey.None as keys.
            InstallPipelineCommand<ForceRebuildCommand>(
                new Guid("ee882154-0aa3-4bf9-97b6-e22bade03a7c"),
                BindingKey.DefaultWildcard, BindingKey.None, "Pipeline.Rebuild", null,
                "Pipeline/Force Rebuild");
            InstallPipelineCommand<RebuildToolchainCacheCommand>(
                new Guid("ec9c6964-5a5e-c914-58c1-14b604d10c9a"),
                BindingKey.DefaultWildcard, BindingKey.None, "Pipeline.RebuildToolchain", null,
                "Pipeline/Rebuild Toolchain");
            InstallPipelineCommand<UpdateToolchainVersionsCommand>(
                new Guid("9d284ca6-a985-20ce-031e-91a1998d0f68"),
                BindingKey.DefaultWildcard, BindingKey.None, "Pipeline.UpdateToolchainVersions", null,
                "Pipeline/Update Toolchain Versions");
            // Open.DefaultEditor and Open.DefaultDirectory share the Open With/ label prefix,
            // which groups the two file-opening commands under one first segment.
            InstallPipelineCommand<OpenWithDefaultEditorCommand>(
                new Guid("69fb401c-b42d-4611-a1df-4d602312e188"),
                BindingKey.DefaultWildcard, BindingKey.None, "Open.DefaultEditor", null,
                "Open With/Open with Default Program");
            InstallPipelineCommand<OpenContainingDirectoryCommand>(
                new Guid("0ca3bc8c-8bd3-4b48-8e1f-0c4ed48c0dbe"),
                BindingKey.DefaultWildcard, BindingKey.None, "Open.DefaultDirectory", null,
                "Open With/Open File Location");
            // Folder creation is keyed on DefaultDirectory rather than DefaultWildcard, the same
            // key the scanners above use. The two commands differ in class and in the For Assets
            // or For Scripts label.
            InstallPipelineCommand<CreateDirectoryCommand>(
                new Guid("b686c12c-2ba1-4549-9bb6-a1cd84319f39"),
                BindingKey.DefaultDirectory, BindingKey.None, "FileSystem.CreateDirectory", null,
                "Create Folder/For Assets");
            InstallPipelineCommand<CreateScriptDirectoryCommand>(
                new Guid("5ee45237-6543-4838-89d6-5ebcda982bbd"),
                BindingKey.DefaultDirectory, BindingKey.None, "FileSystem.CreateScriptDirectory", null,
                "Create Folder/For Scripts");
            InstallPipelineCommand<DeleteAssetsCommand>(
                new Guid("518a993d-46d5-4ee0-a310-97ded19c06c3"),
                BindingKey.DefaultWildcard, BindingKey.None, "FileSystem.Delete", null,
                "Delete");
            // Move and Copy are the only commands that pass two more arguments, null and false,
            // after their label.
            InstallPipelineCommand<MoveAssetsCommand>(
                new Guid("c95070a1-32a6-4a6a-b06a-9ef39cd44121"),
                BindingKey.DefaultWildcard, BindingKey.None, "FileSystem.Move", null,
                "Move", null, false);
            InstallPipelineCommand<CopyAssetsCommand>(
                new Guid("0e24dede-96df-4436-a495-29707695d7e3"),
                BindingKey.DefaultWildcard, BindingKey.None, "FileSystem.Copy", null,
                "Copy", null, false);
            InstallPipelineCommand<RenameAssetsCommand>(
                new Guid("d9910743-d0c3-4705-bf77-847d651a3eac"),
                BindingKey.DefaultWildcard, BindingKey.None, "FileSystem.Rename", null,
                "Rename");
            // Pull and Push are the only commands that use BindingKey.None for both keys. Every
            // other command has DefaultWildcard or DefaultDirectory as its first key.
            InstallPipelineCommand<PullFileSystemsCommand>(
                new Guid("2f536019-3f39-4aaa-a7be-2d61a95cf283"),
                BindingKey.None, BindingKey.None, "FileSystem.Pull", null,
                "Portal/Pull");
            InstallPipelineCommand<PushFileSystemsCommand>(
                new Guid("4775485f-ecb0-4971-b758-5d0c21fca645"),
                BindingKey.None, BindingKey.None, "FileSystem.Push", null,
                "Portal/Push");

            // External Import Commands
            InstallPipelineCommand<AddExternalCommand>(
                new Guid("4d534eeb-1a91-4276-b8f9-0c7755daf8b6"),
                BindingKey.DefaultDirectory, BindingKey.DefaultWildcard,
                "Import.File", "FileImport", "Import/Files", "AddFiles");
            // Uses the same AddExternalCommand class as the file import above. This binding is
            // told apart by its own Guid, by DefaultDirectory instead of DefaultWildcard as its
            // second key, and by its own identifier, name, label and trailing string.
            InstallPipelineCommand<AddExternalCommand>(
                new Guid("3caa94e8-4b34-4b01-b5da-268cd91e265e"),
                BindingKey.DefaultDirectory, BindingKey.DefaultDirectory,
                "Import.Directory", "DirectoryImport", "Import/Folders", "AddDirectory");
        }
    }
}
