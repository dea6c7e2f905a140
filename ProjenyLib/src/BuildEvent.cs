/*
 * Holds one post-build event entry read from a project's yaml.
 */
namespace ProjenyLib
{
    public class BuildEvent
    {
        public string FunctionName { get; set; }
        public string CommandLine { get; set; }
        public string StartDir { get; set; }
    }
}
