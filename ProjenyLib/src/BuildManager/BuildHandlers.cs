/*
 * Chooses the IBuildHandler for a build context from one shared map of handler instances keyed by
 * class name. A handler registered under the exact BuildId wins. Otherwise a context with a
 * project gets CustomSolutionBuilder or GenericUnityBuilder depending on its schema, and a context
 * without a project throws.
 */
using System.Collections.Generic;
using ProjenyLib.BuildManager.Builders;

namespace ProjenyLib.BuildManager;

static class BuildHandlers
{
    /// <summary>
    /// Built once during static initialization, so each handler instance is reused for every build
    /// that selects it.
    /// </summary>
    private static readonly Dictionary<string, IBuildHandler> _builderMap = MakeBuilderMap();

    static Dictionary<string, IBuildHandler> MakeBuilderMap()
    {
        var map = new Dictionary<string, IBuildHandler>();

        // Generic builders
        map.Add(nameof(GenericUnityBuilder), new GenericUnityBuilder());
        map.Add(nameof(CustomSolutionBuilder), new CustomSolutionBuilder());
        map.Add(nameof(PlayerApiWebsite), new PlayerApiWebsite());

        return map;
    }

    public static IBuildHandler GetBuilder(this BuildContext context)
    {
        if (_builderMap.TryGetValue(context.BuildId, out var builderOverride))
        {
            return builderOverride;
        }

        if (context.HasProject)
        {
            if (context.Project.ProjectSchema.CreateCustomVsSolution)
            {
                var builderName = nameof(CustomSolutionBuilder);
                return _builderMap[builderName];
            }
            else
            {
                var builderName = nameof(GenericUnityBuilder);
                return _builderMap[builderName];
            }
        }

        throw new ProjenyException($"Builder for '{context.BuildId}' not found.");
    }
}
