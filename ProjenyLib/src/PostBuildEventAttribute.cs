/*
 * A marker attribute that declares no members or data.
 */
using System;

namespace ProjenyLib
{
    public class PostBuildEventAttribute : Attribute
    {
    }
}
