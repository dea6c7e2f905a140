/*
 * Builds the per-project context: it takes the parent context, or a new ProjenyContext when none
 * is given, loads the project config, stacks variables, then loads the project schema using itself
 * as the context. Failures in either load are caught and stored as exception info instead of
 * escaping the constructor, and surface later when ProjectSchema is read. Extension methods look
 * packages up by name in that schema.
 */
using System;

using ProjenyLib.Util;

namespace ProjenyLib
{
    public class ProjectContext : ProjenyServices, IProjectContext
    {
        readonly IProjenyContext _context;
        readonly string _projectName;
        readonly Platforms _platform;
        readonly ProjectSchema _projectSchema;

        ExceptionInfo _projectSchemaExceptionInfo;

        // Note: If you want to have the platform local to a particular project
        // then you should set Platform on the IProjenyContext before 
        // calling ProjectContext
        public ProjectContext(IProjenyContext parentContext, string projectName, Platforms platform)
        {
            // A null or empty project name is rejected by this assertion before any loading.
            Assert.IsNotEmpty(projectName);
            _projectName = projectName;
            _platform = platform;

            if (parentContext == null)
            {
                parentContext = new ProjenyContext();
            }

            _context = parentContext;

            IProjectSettings projectConfigVars;

            try
            {
                // A thrown error is stored and the config left null.
                projectConfigVars = ProjectSettingsLoader.LoadProjectConfig(_context, projectName, platform);
            }
            catch (Exception e)
            {
                SaveProjectSchemaException(e);
                projectConfigVars = null;
            }

            // Config and Vars must be set up before the schema load, since that load receives this
            // object as its context.
            InitializeConfig(_context.Config);
            Vars.AddChild(_context.Vars);
            Vars.TryAddChild(ProjenyVars.CreateBasicProjectVars(projectName, platform));

            // Project path vars and extra project vars are added only when the config loaded.
            if (projectConfigVars != null)
            {
                Vars.TryAddChild(projectConfigVars.PathVars);
                Vars.TryAddChild(ProjenyVars.CreateExtraProjectVars(projectConfigVars));
            }

            try
            {
                if (projectConfigVars != null)
                {
                    _projectSchema = ProjectSchemaLoader.LoadProjectSchema(this, projectConfigVars);
                }
            }
            catch (Exception e)
            {
                SaveProjectSchemaException(e);
            }
        }

        public ProjectSchema ProjectSchema
        {
            get
            {
                // Reading this after a failed load logs the stored message and stack trace on each
                // access and throws a ProjenyException carrying only the message.
                return _projectSchema ?? throw MakeProjectSchemaException();
            }
        }

        public string ProjectName
        {
            get
            {
                return _projectName;
            }
        }

        public Platforms Platform
        {
            get
            {
                return _platform;
            }
        }

        public override string ToString()
        {
            return base.ToString() + ": '" + ProjectName + "'";
        }

        // We do it this somewhat around about way so that we will populate
        // the cached log vars which we failed to do if we return null in the constructor
        void SaveProjectSchemaException(Exception e)
        {
            // The assertion holds because a config failure leaves the config null and skips the
            // schema load, so at most one of the two catch blocks runs.
            Assert.IsNull(_projectSchemaExceptionInfo);
            _projectSchemaExceptionInfo = ExceptionUtil.MakeExceptionInfo(e);
        }

        Exception MakeProjectSchemaException()
        {
            var exceptionInfo = _projectSchemaExceptionInfo;

            Log.Error("ProjectSchema failed to load: " + exceptionInfo.Message + "\nStackTrace:\n" + exceptionInfo.StackTrace);

            return new ProjenyException("ProjectSchema failed to load: " + exceptionInfo.Message);
        }
    }

    public static class ProjectContextExtensions
    {
        /// <summary>
        /// Goes through ProjectSchema, so this throws rather than returning false when the schema
        /// did not load.
        /// </summary>
        public static bool ContainsPackage(this IProjectContext context, string packageName)
        {
            return context.FindPackage(packageName) != null;
        }

        public static PackageSchema GetPackage(this IProjectContext context, string packageName)
        {
            // Unlike FindPackage, a missing name throws, with the package and project names in the
            // message.
            return context.FindPackage(packageName)
                ?? throw new ProjenyException("Package '{0}' not found in project '{1}'".Fmt(packageName, context.ProjectName));
        }

        public static PackageSchema FindPackage(this IProjectContext context, string packageName)
        {
            var packages = context.ProjectSchema.Packages;

            // Lookup is by key in the schema's package map; null is returned when the key is
            // absent.
            if (packages.TryGetValue(packageName, out var result))
            {
                return result;
            }

            return null;
        }
    }
}
