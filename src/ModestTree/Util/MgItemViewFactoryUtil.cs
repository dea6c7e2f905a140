/*
 * Builds an error message for a component lacking a row view factory, listing object names from
 * the component's own object up to the scene root, leaf first.
 */
using UnityEngine;


namespace ModestTree.Util
{
    public static class MgItemViewFactoryUtil
    {    
        public static string MakeMissingItemViewFactoryErrorMessage(
            Component source,
            object rowViewTemplate)
        {
            string scenePathString = "Scene Path (reversed):\n";
            for (var transform = source.transform;
                transform != null;
                transform = transform.parent)
            {
                // Each ancestor adds one indented line, so an object List under Canvas yields
                // List, then Canvas.
                scenePathString += "     " + transform.gameObject.name + "\n";
            }
            
            // A null template is reported as the cause; otherwise the template exists and the
            // factory itself is what is missing.
            if (rowViewTemplate == null)
            {
                return $"RowViewTemplate not specified for " +
                       $"{source.GetType().Name} " +
                       $"'{source.name}'.\n{scenePathString}";
            }
            return $"RowViewFactory missing from {source.GetType().Name} " +
                   $"'{source.name}'.\n{scenePathString}";
        }
    } 
}
